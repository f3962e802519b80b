/*
 * Server page events (clone, delete, thumbnail, element added) are turned into PendingAction
 * entries that carry the server timestamp and are added to inActions instead of being handled at
 * once. Each queued action later checks its own cancellation token and, if not cancelled, forwards
 * the event arguments to Messenger.Default under a fixed message name.
 */
using System;

using System.Threading.Tasks;
using System.Threading;
using Newtonsoft.Json;
using System.Windows.Controls;
using Microsoft.AspNet.SignalR.Client;

namespace DravoVo.Utils
{
    public partial class ClientMeetingManager : StartableModuleBase
    {
        async Task OnClonePage(MeetingServerAPICallResult result, string pageKey, string newPageKey)
        {
            // Nothing is sent here; if the token is cancelled when the queued action runs, the
            // notification is dropped silently.
            var pendingAction = new PendingAction(result.serverTimestamp, async token =>
              {
                  if (token.IsCancellationRequested) return;

                  await Messenger.Default.NotifyAsync("AppServerOnClonePage", pageKey, newPageKey);
              });

            inActions.Add(pendingAction);
        }

        async Task OnDeletePage(MeetingServerAPICallResult result, string pageKey)
        {
            var pendingAction = new PendingAction(result.serverTimestamp, async token =>
              {
                  if (token.IsCancellationRequested) return;

                  await Messenger.Default.NotifyAsync("AppServerOnDeletePage", pageKey);
              });

            inActions.Add(pendingAction);
        }

        /// <summary>
        /// This token only guards the file fetch; the queued action receives its own token2.
        /// </summary>
        async Task OnSetPageThumb(MeetingServerAPICallResult result, Guid fileId, string pageKey, CancellationToken token = default(CancellationToken))
        {
            if (token.IsCancellationRequested) return;

            byte[] data = null;

            // With an empty fileId, or a fetch that returns null, data stays null and the
            // thumbnail notification still goes out with null bytes.
            if (!Converter.IsEmpty(fileId))
            {
                var file = await tryGetFileAsync(fileId, token).ConfigureAwait(false);

                // Cancellation during the fetch returns before queuing, so no action is added at
                // all.
                if (token.IsCancellationRequested) return;

                data = file?.Item2;
            }

            var pendingAction = new PendingAction(result.serverTimestamp, async token2 =>
              {
                  if (token2.IsCancellationRequested) return;

                  await Messenger.Default.NotifyAsync("AppServerOnSetPageThumb", pageKey, data).ConfigureAwait(false);
              });

            inActions.Add(pendingAction);
        }

        async Task OnAddElementToPage(MeetingServerAPICallResult result, string pageKey, ElementInfo elementInfo)
        {
            var pendingAction = new PendingAction(result.serverTimestamp, async token =>
              {
                  if (token.IsCancellationRequested) return;

                  await Messenger.Default.NotifyAsync("AppServerOnAddElementToPage", pageKey, elementInfo);
              });

            inActions.Add(pendingAction);
        }
    }
}
