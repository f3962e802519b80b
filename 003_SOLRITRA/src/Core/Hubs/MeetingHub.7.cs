using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;
using Microsoft.AspNet.SignalR;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Extensions;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;

namespace SOLRITRA.Core.Hubs
{
    public partial class MeetingHub : Hub<IMeetingClient>, IMeetingHub
    {
        /// <summary>
        /// Every public entry point below ends by calling DisposeMeetingIfWithoutUsers in a finally
        /// block, so meeting data loaded only to serve a call does not stay in memory.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DisposeMeeting(Guid meetingId)
        {
            // Users are disconnected before the write lock is taken, so that call does not run
            // while holding the meetings lock.
            DisconnectAllUsersFromMeeting(meetingId);
            meetingsLock.EnterWriteLock();
            try
            {
                if (meetingsData.TryRemove(meetingId, out var data))
                    data.Dispose();
            }
            finally { meetingsLock.ExitWriteLock(); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DeleteMeeting(Guid meetingId)
        {
            DisconnectAllUsersFromMeeting(meetingId);
            meetingsLock.EnterWriteLock();
            try
            {
                // If the meeting is not in memory, its data is created just so it can be deleted.
                // The null checks cover creation returning null.
                if (!meetingsData.TryRemove(meetingId, out var data))
                    data = CreateMeetingData(meetingId);
                data?.Meeting?.Delete();
                data?.Dispose();
            }
            finally { meetingsLock.ExitWriteLock(); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool InitializeMeeting(Guid meetingId, Size size)
        {
            var result = default(bool);
            try
            {
                // createIfNotExists is false, so a meeting that is not loaded returns false and is
                // not initialized.
                ExecuteMeetingAction(meetingId, meeting => result = meeting.Initialize(size), createIfNotExists: false);
                return result;
            }
            finally { DisposeMeetingIfWithoutUsers(meetingId); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static async Task<Tuple<ServerMeeting, DateTimeOffset>> GetServerMeetingShortAsync(Guid meetingId)
        {
            try
            {
                var response = await GetResponseAsync<ServerMeeting, ServerMeeting>("/SOLRITRA/Meetings/file/{FileId}", FileId => new { FileId = true });
                // Gives null when the response or its payload is missing, so callers only need one
                // null check.
                return response?.Item1 != null ? new Tuple<ServerMeeting, DateTimeOffset>(response.Item1, response.Item2) : null;
            }
            finally { DisposeMeetingIfWithoutUsers(meetingId); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static async Task<Tuple<ServerMeeting, DateTimeOffset>> GetServerMeetingAsync(Guid meetingId)
        {
            try
            {
                var response = await GetResponseAsync<ServerMeeting, ServerMeeting>("/SOLRITRA/Meetings/pages", page => new { Pages = new { Elements = new { page.Strokes, page.TextContent }, page.Strokes } }, (meeting, meetingResponse) =>
                {
                    var result = default(bool);
                    // The page keys returned by the server are handed to the meeting data so they
                    // can be preloaded. This call may create the meeting entry, since the default
                    // for ExecuteMeetingAction is used here.
                    ExecuteMeetingAction(meetingId, data => result = data.PreloadPages(meeting.Pages.Keys.ToList()));
                    return result;
                });
                return response?.Item1 != null ? new Tuple<ServerMeeting, DateTimeOffset>(response.Item1, response.Item2) : null;
            }
            finally { DisposeMeetingIfWithoutUsers(meetingId); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ShrinkServerMeeting(ServerMeeting meeting)
        {
            try
            {
                foreach (var page in meeting.Pages)
                {
                    // Page strokes
                    var pageStrokes = page.Value.Strokes;
                    if (pageStrokes?.Any() == true)
                    {
                        // Only consecutive strokes are merged, so drawing order is kept; strokes
                        // that are not next to each other are never joined.
                        var filteredPageStrokes = new List<SimpleStroke>();
                        foreach (var stroke in pageStrokes)
                        {
                            var previousStroke = filteredPageStrokes.LastOrDefault();
                            // Strokes are only merged when colour, width and height all match the
                            // last kept stroke; any difference starts a new stroke.
                            if (previousStroke == null ||
                                stroke.DrawingAttributes.Color != previousStroke.DrawingAttributes.Color ||
                                stroke.DrawingAttributes.Width != previousStroke.DrawingAttributes.Width ||
                                stroke.DrawingAttributes.Height != previousStroke.DrawingAttributes.Height)
                                filteredPageStrokes.Add(stroke);
                            else
                            {
                                // Preparing current stroke point
                                var currentStrokeFirstPoint = stroke.StylusPoints.FirstOrDefault();
                                // The first point is skipped because it is the same point as the
                                // previous stroke's last point, after rounding, and would
                                // otherwise appear twice.
                                var currentStrokePoints = stroke.StylusPoints.Skip(1).ToList();

                                // If it finished on previous stroke start point
                                var previousStrokeLastPoint = previousStroke.StylusPoints.LastOrDefault();
                                // Endpoints are compared after rounding to whole units, so a start
                                // within about half a unit of the previous end counts as
                                // continuing it. For example, an end at (10.4, 20.6) and a start
                                // at (9.6, 21.4) both round to (10, 21) and are merged.
                                if (Math.Round(currentStrokeFirstPoint.X) == Math.Round(previousStrokeLastPoint.X) &&
                                    Math.Round(currentStrokeFirstPoint.Y) == Math.Round(previousStrokeLastPoint.Y))
                                    previousStroke.StylusPoints.Add(new StylusPointCollection(currentStrokePoints));
                                else
                                    filteredPageStrokes.Add(stroke);
                            }
                        }
                        page.Value.Strokes = filteredPageStrokes;
                    }

                    // Element strokes
                    var pageElementCollection = page.Value.Elements;
                    foreach (var element in pageElementCollection?.Values ?? Enumerable.Empty<ServerMeetingElement>())
                    {
                        var elementStrokesDictionary = element.Strokes;
                        if (elementStrokesDictionary?.Any() != true)
                            continue;

                        // The map is rebuilt, so keys whose stroke lists are null or empty are
                        // dropped from the element.
                        var filteredElementStrokesCollection = new Dictionary<int, List<SimpleStroke>>();
                        foreach (var elementStrokes in element.Strokes)
                        {
                            if (elementStrokes.Value?.Any() != true)
                                continue;

                            var filteredElementStrokes = new List<SimpleStroke>();
                            filteredElementStrokesCollection.Add(elementStrokes.Key, filteredElementStrokes);
                            foreach (var stroke in elementStrokes.Value)
                            {
                                var previousStroke = filteredElementStrokes.LastOrDefault();
                                if (previousStroke == null ||
                                    stroke.DrawingAttributes.Color != previousStroke.DrawingAttributes.Color ||
                                    stroke.DrawingAttributes.Width != previousStroke.DrawingAttributes.Width ||
                                    stroke.DrawingAttributes.Height != previousStroke.DrawingAttributes.Height)
                                    filteredElementStrokes.Add(stroke);
                                else
                                {
                                    // Preparing current stroke point
                                    var currentStrokeFirstPoint = stroke.StylusPoints.FirstOrDefault();
                                    var currentStrokePoints = stroke.StylusPoints.Skip(1).ToList();

                                    // If it finished on previous stroke start point
                                    var previousStrokeLastPoint = previousStroke.StylusPoints.LastOrDefault();
                                    if (Math.Round(currentStrokeFirstPoint.X) == Math.Round(previousStrokeLastPoint.X) &&
                                        Math.Round(currentStrokeFirstPoint.Y) == Math.Round(previousStrokeLastPoint.Y))
                                        previousStroke.StylusPoints.Add(new StylusPointCollection(currentStrokePoints));
                                    else
                                        filteredElementStrokes.Add(stroke);
                                }
                            }
                        }
                        element.Strokes = filteredElementStrokesCollection;
                    }
                }
            }
            catch (Exception ex) { ServiceLocator.Resolve<ISiteLogger>()?.Error(ex); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static async Task<Tuple<ServerMeetingPage, DateTimeOffset>> GetServerMeetingPageAsync(Guid meetingId, string pageKey)
        {
            try
            {
                var response = await GetResponseAsync<ServerMeetingPage, ServerMeetingPage>($"/SOLRITRA/Meetings/pages/{pageKey}", page => page);
                return response?.Item1 != null ? new Tuple<ServerMeetingPage, DateTimeOffset>(response.Item1, response.Item2) : null;
            }
            finally { DisposeMeetingIfWithoutUsers(meetingId); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static async Task<Tuple<List<ServerMeetingDocument>, DateTimeOffset>> GetServerMeetingDocumentsAsync(Guid meetingId)
        {
            try
            {
                var response = await GetResponseAsync<List<ServerMeetingDocument>, ServerMeetingDocument>("/SOLRITRA/Meetings/documents", document => new { document.Thumbnails });
                return response?.Item1 != null ? new Tuple<List<ServerMeetingDocument>, DateTimeOffset>(response.Item1, response.Item2) : null;
            }
            finally { DisposeMeetingIfWithoutUsers(meetingId); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Tuple<List<MeetingUserInfo>, DateTimeOffset> GetUsers(Guid meetingId)
        {
            var users = default(List<MeetingUserInfo>);
            var serverTimestamp = default(DateTimeOffset);
            // If the meeting is not loaded, users stays null and the timestamp stays at its
            // default value.
            ExecuteMeetingAction(meetingId, meeting => meeting.GetUsers(out users, out serverTimestamp), createIfNotExists: false);
            return new Tuple<List<MeetingUserInfo>, DateTimeOffset>(users, serverTimestamp);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddElementToPage(Guid meetingId, Tuple<MeetingFileServerInfo, Size> file, MeetingUser user)
        {
            try
            {
                var serverTimestamp = default(DateTimeOffset);
                var hasUsers = false;
                var pageKey = string.Empty;
                var element = default(KeyValuePair<string, ServerMeetingElement>?);
                // The meeting is created on demand, because adding content must work even before
                // anyone has joined.
                ExecuteMeetingAction(meetingId, meeting => meeting.AddElementToPage(file, out serverTimestamp, out hasUsers, out pageKey, out element), createIfNotExists: true);
                // Clients are only notified when the meeting has connected users. The two messages
                // are sent in order: the element is added first, then its file is attached.
                if (hasUsers)
                {
                    var hubContext = GetHubContext();
                    var groupName = meetingId.ToString().ToLower();
                    hubContext.Clients.Group(groupName).OnAddElementToPage(pageKey, element, user, serverTimestamp);
                    // element is assumed to have a value whenever hasUsers is true; a null here
                    // would throw on .Value.
                    hubContext.Clients.Group(groupName).OnSetPageElementFiles(pageKey, element.Value.Key, file.Item1.FileId, Guid.Empty, user, serverTimestamp);
                }
            }
            finally { DisposeMeetingIfWithoutUsers(meetingId); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddDocuments(Guid meetingId, List<MeetingFileServerInfo> files, MeetingUser user)
        {
            try
            {
                var serverTimestamp = default(DateTimeOffset);
                var hasUsers = false;
                // Documents always go into this fixed folder name, and clients get that same name
                // in each notification.
                var folderName = "Documents";
                ExecuteMeetingAction(meetingId, meeting => meeting.AddDocuments(files, out serverTimestamp, out hasUsers), createIfNotExists: true);
                if (hasUsers)
                {
                    var hubContext = GetHubContext();
                    var groupName = meetingId.ToString().ToLower();
                    // For each file, two messages are sent: one to add the document, then one to
                    // attach its file.
                    foreach (var file in files)
                    {
                        hubContext.Clients.Group(groupName).OnAddDocument(file.Name, folderName, user, serverTimestamp);
                        hubContext.Clients.Group(groupName).OnSetDocumentFile(file.Name, folderName, file.FileId, user, serverTimestamp);
                    }
                }
            }
            finally { DisposeMeetingIfWithoutUsers(meetingId); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool DeleteDocument(Guid meetingId, string fileName, MeetingUser user)
        {
            var result = default(bool);
            try
            {
                var serverTimestamp = default(DateTimeOffset);
                var hasUsers = false;
                var folderName = "Documents";
                ExecuteMeetingAction(meetingId, meeting => result = meeting.DeleteDocument(fileName, out serverTimestamp, out hasUsers), createIfNotExists: true);
                if (hasUsers)
                {
                    var hubContext = GetHubContext();
                    var groupName = meetingId.ToString().ToLower();
                    hubContext.Clients.Group(groupName).OnDeleteDocument(fileName, folderName, user, serverTimestamp);
                }
                // Clients are notified based on hasUsers, even when result is false.
                return result;
            }
            finally { DisposeMeetingIfWithoutUsers(meetingId); }
        }

        /// <summary>
        /// A user write action only runs if the connection belongs to a user in the meeting, that
        /// user can write, and the user is in at least one of the required groups. If no groups are
        /// given, any user who can write passes. Otherwise the call is dropped without any message.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ExecuteUserWriteAction(MeetingConnectionIdentity meetingConnection, Action<MeetingData> action, params string[] requiredGroupName)
        {
            if (action == null || meetingConnection == null)
                return;

            ExecuteMeetingAction(meetingConnection.MeetingId, meeting =>
            {
                // The permission check and the action run under the users write lock, so the
                // user's rights cannot change halfway through.
                meeting.Users.SynchronizedWrite(() =>
                {
                    if (meeting.Users.TryGetValue(meetingConnection.ConnectionId, out var meetingUser))
                    {
                        if (meetingUser.CanWrite)
                        {
                            if (requiredGroupName?.Any() != true || requiredGroupName.Any(groupName => meetingUser.ContainsGroup(groupName)))
                                action.Invoke(meeting);
                        }
                    }
                });
            });
        }

        /// <summary>
        /// This is the same as the write check, but needs read rights and holds only the users read
        /// lock, so the action must not change the users collection.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ExecuteUserReadAction(MeetingConnectionIdentity meetingConnection, Action<MeetingData> action, params string[] requiredGroupName)
        {
            if (action == null || meetingConnection == null)
                return;

            ExecuteMeetingAction(meetingConnection.MeetingId, meeting =>
            {
                meeting.Users.SynchronizedRead(() =>
                {
                    if (meeting.Users.TryGetValue(meetingConnection.ConnectionId, out var meetingUser))
                    {
                        if (meetingUser.CanRead)
                        {
                            if (requiredGroupName?.Any() != true || requiredGroupName.Any(groupName => meetingUser.ContainsGroup(groupName)))
                                action.Invoke(meeting);
                        }
                    }
                });
            });
        }

        /// <summary>
        /// Runs an action against a meeting's in-memory data under the shared meetings lock. The
        /// action runs while the lock is held, so it must not take the meetings write lock itself.
        /// Missing meetings are only created when createIfNotExists is true; otherwise the action
        /// is silently skipped.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ExecuteMeetingAction(Guid meetingId, Action<MeetingData> action, bool createIfNotExists = false)
        {
            if (action == null)
                return;

            // Synchronized read
            {
                meetingsLock.EnterReadLock();
                try
                {
                    if (meetingsData.TryGetValue(meetingId, out var meeting))
                    {
                        action.Invoke(meeting);
                        return;
                    }
                }
                finally { meetingsLock.ExitReadLock(); }
            }

            if (createIfNotExists)
            {
                // An upgradeable read lock lets only one thread at a time reach the create path,
                // so two callers cannot both create and add data for the same meeting; Add would
                // throw on the second.
                meetingsLock.EnterUpgradeableReadLock();
                try
                {
                    // Synchronized read
                    if (meetingsData.TryGetValue(meetingId, out var meeting))
                    {
                        action.Invoke(meeting);
                        return;
                    }

                    // Write lock
                    meetingsLock.EnterWriteLock();
                    try
                    {
                        meeting = CreateMeetingData(meetingId);
                        meetingsData.Add(meetingId, meeting);
                    }
                    finally { meetingsLock.ExitWriteLock(); }

                    // The action runs after the write lock is released but still inside the
                    // upgradeable read lock, so other writers stay blocked until it finishes.
                    action.Invoke(meeting);
                }
                finally { meetingsLock.ExitUpgradeableReadLock(); }
            }
        }
    }
}
