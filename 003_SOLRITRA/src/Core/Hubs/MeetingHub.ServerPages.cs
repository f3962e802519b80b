/*
 * Reads a meeting's server-side pages, documents and user list, and places an uploaded file as a
 * new element on the meeting's selected page. Each result comes with a timestamp. For the two
 * local helpers, it is taken while the MeetingData reader-writer lock is held. The placement
 * sizes, centres and stacks the element, hands it to the hub node client when one exists, adds it
 * to the page and saves the meeting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Infrastructure;
using NLog;
using SOLRITRA.Core.Extensions;
using SOLRITRA.Core.HubsNode;
using SOLRITRA.Core.Entities;
using static System.Math;

namespace SOLRITRA.Core.Hubs
{
    public partial class MeetingHub : Hub<IMeetingClient>, IMeetingHub
    {
        public static async Task<Tuple<ServerMeetingPage, DateTimeOffset>> GetServerMeetingPageAsync(Guid meetingId, string pageKey)
        {
            var serverMeeting = await GetServerMeetingAsync(meetingId);
            ServerMeetingPage page = null;
            // The null-conditional chain returns null if the meeting, its data, its Pages map or
            // the requested key is missing.
            if (serverMeeting?.Item1?.Pages?.TryGetValue(pageKey, out page) == true)
                return new Tuple<ServerMeetingPage, DateTimeOffset>(page, serverMeeting.Item2);
            return null;
        }

        public static async Task<Tuple<List<ServerMeetingDocument>, DateTimeOffset>> GetServerMeetingDocumentsAsync(Guid meetingId)
        {
            var serverMeeting = await GetServerMeetingAsync(meetingId);
            // A missing Documents list becomes an empty list, so callers can enumerate the result
            // without a null check.
            return new Tuple<List<ServerMeetingDocument>, DateTimeOffset>(
                serverMeeting.Item1?.Documents ?? new List<ServerMeetingDocument>(), serverMeeting.Item2);
        }

        private static (List<MeetingUserInfo> users, DateTimeOffset serverTimestamp) ReadMeetingUsers(MeetingData meetingData)
        {
            // The read lock lets readers run together. ToList copies the values under the lock, so
            // the returned list does not track later changes to UserInfos.
            meetingData.Lock.EnterReadLock();
            try
            {
                var users = meetingData.UserInfos.Values.ToList();
                var serverTimestamp = DateTimeOffset.Now;
                return (users, serverTimestamp);
            }
            finally
            {
                meetingData.Lock.ExitReadLock();
            }
        }

        private static (string pageKey, ElementInfo element, bool hasUsers, DateTimeOffset serverTimestamp) AddFileElementToSelectedPage(
            MeetingData meetingData, Tuple<MeetingFileServerInfo, Size> fileInfo)
        {
            string pageKey;
            ElementInfo element;
            bool hasUsers;
            DateTimeOffset serverTimestamp;

            // The write lock covers the whole placement, so the z-index, page insertion and save
            // see one consistent state of the page.
            meetingData.Lock.EnterWriteLock();
            try
            {
                pageKey = meetingData.Meeting.SelectedPageKey;
                MeetingPage page = meetingData.Meeting.GetOrAddPage(pageKey);
                int zIndex;
                Size size;
                // The new element goes above all others. For example, existing ZIndex values 1 and
                // 4 give 5, and an empty page gives 1.
                if (page.Elements.Count <= 0)
                    zIndex = 1;
                else
                    zIndex = page.Elements.Max(e => e.Value.ZIndex) + 1;

                size = TransformSize(fileInfo.Item2, new Size(page.Size.Width / 2.0, page.Size.Height / 2.0),
                    false);

                // This centres the scaled element. For example, a 1000x800 page with a 500x300
                // size gives position (250, 250).
                var position = new Point((page.Size.Width - size.Width) / 2.0, (page.Size.Height - size.Height) / 2.0);

                // Size keeps the file's own dimensions, while ScaleX and ScaleY map them to the
                // computed size. For example, a 2000-wide file sized to 500 gets ScaleX 0.25.
                element = new ElementInfo
                {
                    ContainerSize = page.Size,
                    ManipulationData = new Transformation2D
                    {
                        X = position.X,
                        Y = position.Y,
                        ScaleX = size.Width / fileInfo.Item2.Width,
                        ScaleY = size.Height / fileInfo.Item2.Height
                    },
                    Size = fileInfo.Item2,
                    ZIndex = zIndex,
                    State = string.Empty,
                    CurrentIndex = 0,
                    Name = fileInfo.Item1.Name,
                    Key = StringExtensions.GetShortGuid()
                };

                if (meetingData.HubNodeClient != null)
                {
                    meetingData.HubNodeClient?.AddElementToPage(pageKey, element);

                    // The file sync runs in the background and blocks only its own worker thread.
                    // Any exception is swallowed, and the file link is set on the node only when a
                    // server file comes back.
                    Task.Run(() =>
                    {
                        try
                        {
                            var serverFile = meetingData.HubNodeClient.TrySyncLocalFileAsync(fileInfo.Item1.FileId).Result;
                            if (serverFile != null)
                            {
                                meetingData.HubNodeClient.SetPageElementFiles(pageKey, element.Key, serverFile.FileId, Guid.Empty);
                            }
                        }
                        catch
                        {
                        }
                    });
                }

                page.AddElement(element).FileId = fileInfo.Item1.FileId;

                meetingData.Meeting.SaveData(5000);

                // hasUsers is false when UserInfos is null or empty.
                hasUsers = meetingData.UserInfos?.Any() ?? false;

                serverTimestamp = DateTimeOffset.Now;
            }
            finally
            {
                meetingData.Lock.ExitWriteLock();
            }

            return (pageKey, element, hasUsers, serverTimestamp);
        }
    }
}
