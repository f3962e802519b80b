/*
 * Turns hub calls for remote pointer input, key input, page actions, drawing, element updates,
 * page clearing, background colour, grid style, background files and page selection into queued
 * messenger notifications. Each handler wraps its notification in a PendingAction, adds it to the
 * shared inActions collection and returns a completed task at once. When an action runs, it checks
 * its cancellation token first and sends nothing if it is cancelled. The background-file handler
 * works in two stages: it fetches the file, then queues a second action stamped with the server
 * time.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using JsonObject = SOLRITRA.Core.Entities.JsonObject;

namespace DravoVo.Utils
{
    /// <summary>
    /// 会议客户端管理
    /// </summary>
    public partial class ClientMeetingManager : StartableModuleBase
    {
        #region 接收消息
        /// <summary>
        /// 接收远程输入
        /// </summary>
        /// <param name="userUniqueId"></param>
        /// <param name="deviceId"></param>
        /// <param name="position"></param>
        /// <param name="isDown"></param>
        /// <returns></returns>
        Task hubProxy_On31413(string userUniqueId, int deviceId, Point position, bool isDown)
        {

            // Each handler only queues its work and returns a finished task at once, so the hub
            // callback never waits on the messenger.
            PendingAction inAction = new PendingAction(token =>
            {
                // Checked when the action runs, not when it is queued, so input cancelled while
                // waiting in the queue is dropped instead of being passed on.
                if (token.IsCancellationRequested)
                {
                    return Task.CompletedTask;
                }
                // The hub arguments go to the "AppServerOnSetInput" notification unchanged and in
                // the same order.
                return Messenger.Default.NotifyAsync("AppServerOnSetInput", userUniqueId, deviceId, position, isDown);
            });
            inActions.Add(inAction);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Key input follows the pointer-input pattern, with the key name and its down flag.
        /// </summary>
        Task hubProxy_On31415(string userUniqueId, string key, bool isDown)
        {
            PendingAction inAction = new PendingAction(token =>
            {
                if (token.IsCancellationRequested)
                {
                    return Task.CompletedTask;
                }
                return Messenger.Default.NotifyAsync("AppServerOnSetKey", userUniqueId, key, isDown);
            });
            inActions.Add(inAction);
            return Task.CompletedTask;
        }

        Task hubProxy_On31345(string pageKey, JsonObject jsonObject)
        {
            // This conditional expression makes the same run-time cancellation check as the block
            // form above.
            inActions.Add(new PendingAction(token => token.IsCancellationRequested
                ? Task.CompletedTask
                : Messenger.Default.NotifyAsync("AppServerOnRunAction", pageKey, jsonObject)));
            return Task.CompletedTask;
        }

        Task hubProxy_On31305(string pageKey, StrokeData data)
        {
            inActions.Add(new PendingAction(token => token.IsCancellationRequested
                ? Task.CompletedTask
                : Messenger.Default.NotifyAsync("AppServerOnPageDraw", pageKey, data)));
            return Task.CompletedTask;
        }

        Task hubProxy_On31327(string pageKey, string elementKey, ElementState elementState)
        {
            inActions.Add(new PendingAction(token => token.IsCancellationRequested
                ? Task.CompletedTask
                : Messenger.Default.NotifyAsync("AppServerOnUpdatePageElement", pageKey, elementKey, elementState)));
            return Task.CompletedTask;
        }

        Task hubProxy_On31313(string pageKey)
        {
            inActions.Add(new PendingAction(token => token.IsCancellationRequested
                ? Task.CompletedTask
                : Messenger.Default.NotifyAsync("AppServerOnClearPage", pageKey)));
            return Task.CompletedTask;
        }

        Task hubProxy_On31317(string pageKey, string hexColor)
        {
            inActions.Add(new PendingAction(token => token.IsCancellationRequested
                ? Task.CompletedTask
                : Messenger.Default.NotifyAsync("AppServerOnSetPageBackground", pageKey, hexColor)));
            return Task.CompletedTask;
        }

        Task hubProxy_On31323(string pageKey, int style)
        {
            inActions.Add(new PendingAction(token => token.IsCancellationRequested
                ? Task.CompletedTask
                : Messenger.Default.NotifyAsync("AppServerOnSetPageGridType", pageKey, style)));
            return Task.CompletedTask;
        }

        Task hubProxy_On31325(Guid fileId, DateTimeOffset serverTimestamp, string pageKey)
        {
            // This outer action only fetches the file. The notification is sent from a second
            // queued action.
            inActions.Add(new PendingAction(async token =>
            {
                // data and fileName stay null when fileId is empty or the fetch gives no result,
                // and the notification is still sent with those nulls.
                byte[] data = null;
                string fileName = null;
                if (token.IsCancellationRequested)
                {
                    return;
                }
                // Converter.IsEmpty decides whether there is a file to fetch, so an empty id skips
                // the download.
                if (!Converter.IsEmpty(fileId))
                {
                    // The fetch gets the action's token, so cancelling can also stop the download.
                    var result = await tryGetFileAsync(fileId, token).ConfigureAwait(false);
                    // This second check is needed because cancellation can arrive while the
                    // download is awaited. Without it, a cancelled action would still queue the
                    // notification.
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    if (result != null)
                    {
                        // The fetch result is a pair: Item2 holds the bytes and Item1 holds the
                        // file name.
                        data = result.Item2;
                        fileName = result.Item1;
                    }
                }
                // Only this follow-up action carries serverTimestamp. It checks its own token2
                // when it runs, not the token from the outer action.
                inActions.Add(new PendingAction(serverTimestamp, token2 => token2.IsCancellationRequested
                    ? Task.CompletedTask
                    : Messenger.Default.NotifyAsync("AppServerOnSetPageBackgroundFile", pageKey, data, fileName)));
            }));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Page selection follows the same one-step pattern as the other page handlers.
        /// </summary>
        Task hubProxy_On31403(string pageKey)
        {
            inActions.Add(new PendingAction(token => token.IsCancellationRequested
                ? Task.CompletedTask
                : Messenger.Default.NotifyAsync("AppServerOnSelectPage", pageKey)));
            return Task.CompletedTask;
        }
        #endregion


    }
}
