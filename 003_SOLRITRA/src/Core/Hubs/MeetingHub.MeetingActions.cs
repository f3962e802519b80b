/*
 * Static entry points and per-connection guards that run work against in-memory meetings kept in
 * the shared meetingsData map, guarded by the shared meetingsLock. Every path reaches a meeting
 * through ExecuteMeetingAction, which looks the meeting up under the map lock and, if asked,
 * creates and registers it first. Methods that may load a meeting only for one call end by running
 * DisposeMeetingIfWithoutUsers in a finally block, so an idle meeting does not stay in memory.
 * Changes that other users must see are broadcast afterwards to the SignalR group named by the
 * lower-case meeting id, and only when the meeting reports connected users. The per-connection
 * read and write actions add a role check under the meeting's own lock, on top of the map lock.
 */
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
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DisposeMeeting(Guid meetingId)
        {
            // Users are disconnected first, outside meetingsLock, and only then is the entry
            // removed and disposed under the write lock; an id that is not loaded just skips the
            // dispose.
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
                // When the meeting is not in memory, a fresh MeetingData is built only so that
                // Delete can run on it; the null-conditional calls cover a factory result or
                // Meeting that is null.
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
                // createIfNotExists is false, so for a meeting that is not loaded the lambda never
                // runs and the method returns false.
                ExecuteMeetingAction(meetingId, meeting => result = meeting.Initialize(size), createIfNotExists: false);
                return result;
            }
            finally { DisposeMeetingIfWithoutUsers(meetingId); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ShrinkServerMeeting(ServerMeeting meeting)
        {
            try
            {
                // Merges runs of strokes in place: a stroke joins the previous kept stroke when
                // color, width and height match and its first point rounds to the same whole X and
                // Y as that stroke's last point. Example: previous ends at (10.4, 20.6) and the
                // next starts at (9.6, 21.2); both round to (10, 21), so the next stroke's points,
                // minus the shared first one, are appended to the previous stroke. Math.Round
                // rounds halves to even, so 2.5 and 1.6 both give 2.
                foreach (var page in meeting.Pages)
                {
                    // Page strokes
                    var pageStrokes = page.Value.Strokes;
                    if (pageStrokes?.Any() == true)
                    {
                        var filteredPageStrokes = new List<SimpleStroke>();
                        foreach (var stroke in pageStrokes)
                        {
                            // The comparison is always with the last kept stroke, which may
                            // already hold merged points, so a chain of three or more joined
                            // strokes collapses into one.
                            var previousStroke = filteredPageStrokes.LastOrDefault();
                            if (previousStroke == null ||
                                stroke.DrawingAttributes.Color != previousStroke.DrawingAttributes.Color ||
                                stroke.DrawingAttributes.Width != previousStroke.DrawingAttributes.Width ||
                                stroke.DrawingAttributes.Height != previousStroke.DrawingAttributes.Height)
                                filteredPageStrokes.Add(stroke);
                            else
                            {
                                // Preparing current stroke point
                                var currentStrokeFirstPoint = stroke.StylusPoints.FirstOrDefault();
                                // Skip(1) drops the joining point, which would otherwise appear
                                // twice at the seam.
                                var currentStrokePoints = stroke.StylusPoints.Skip(1).ToList();

                                // If it finished on previous stroke start point
                                var previousStrokeLastPoint = previousStroke.StylusPoints.LastOrDefault();
                                if (Math.Round(currentStrokeFirstPoint.X) == Math.Round(previousStrokeLastPoint.X) &&
                                    Math.Round(currentStrokeFirstPoint.Y) == Math.Round(previousStrokeLastPoint.Y))
                                    previousStroke.StylusPoints.Add(new StylusPointCollection(currentStrokePoints));
                                else
                                    filteredPageStrokes.Add(stroke);
                            }
                        }
                        // Only pages that had at least one stroke are reassigned; null or empty
                        // stroke lists stay as they were.
                        page.Value.Strokes = filteredPageStrokes;
                    }

                    // Element strokes
                    var pageElementCollection = page.Value.Elements;
                    foreach (var element in pageElementCollection?.Values ?? Enumerable.Empty<ServerMeetingElement>())
                    {
                        var elementStrokesDictionary = element.Strokes;
                        if (elementStrokesDictionary?.Any() != true)
                            continue;

                        // Keys whose stroke list is null or empty are skipped, so they are absent
                        // from the rebuilt dictionary that replaces element.Strokes.
                        var filteredElementStrokesCollection = new Dictionary<int, List<SimpleStroke>>();
                        foreach (var elementStrokes in element.Strokes)
                        {
                            if (elementStrokes.Value?.Any() != true)
                                continue;

                            var filteredElementStrokes = new List<SimpleStroke>();
                            // The list is registered before it is filled, so later strokes for the
                            // same key are merged against strokes already kept in it.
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
                                    // The same rounding rule as for page strokes; a merge appends
                                    // to the kept stroke object itself, which therefore changes
                                    // inside the meeting.
                                    if (Math.Round(currentStrokeFirstPoint.X) == Math.Round(previousStrokeLastPoint.X) &&
                                        Math.Round(currentStrokeFirstPoint.Y) == Math.Round(previousStrokeLastPoint.Y))
                                        previousStroke.StylusPoints.Add(new StylusPointCollection(currentStrokePoints));
                                    else
                                        filteredElementStrokes.Add(stroke);
                                }
                            }
                        }
                        // Elements whose Strokes dictionary is null or empty were skipped above
                        // and keep their original value.
                        element.Strokes = filteredElementStrokesCollection;
                    }
                }
            }
            catch (Exception ex) { ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex); }
        }

        /// <summary>
        /// Any exception is logged and swallowed, so changes already made to earlier pages or
        /// elements remain.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Tuple<List<MeetingUserInfo>, DateTimeOffset> GetUsers(Guid meetingId)
        {
            var users = default(List<MeetingUserInfo>);
            var serverTimestamp = default(DateTimeOffset);
            // For a meeting that is not loaded both values keep their defaults, so the tuple holds
            // a null list and a default timestamp.
            ExecuteMeetingAction(meetingId, meeting => (users, serverTimestamp) = ReadMeetingUsers(meeting), createIfNotExists: false);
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
                var element = default(ElementInfo);
                // createIfNotExists is true, so a meeting that is not loaded is created for this
                // call and then removed again in the finally block if it has no users.
                ExecuteMeetingAction(meetingId, meeting => (pageKey, element, hasUsers, serverTimestamp) = AddFileElementToSelectedPage(meeting, file), createIfNotExists: true);
                if (hasUsers)
                {
                    // Clients first get the new element and then its file link; the second message
                    // passes Guid.Empty as the fourth argument.
                    var hubContext = GetHubContext();
                    var groupName = meetingId.ToString().ToLower();
                    hubContext.Clients.Group(groupName).OnAddElementToPage(pageKey, element, user, serverTimestamp);
                    hubContext.Clients.Group(groupName).OnSetPageElementFiles(pageKey, element.Key, file.Item1.FileId, Guid.Empty, user, serverTimestamp);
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
                var folderName = "Documents";
                // The timestamp and hasUsers come back as out values from the meeting; nothing is
                // broadcast when no user is connected.
                ExecuteMeetingAction(meetingId, meeting => meeting.AddDocuments(files, out serverTimestamp, out hasUsers), createIfNotExists: true);
                if (hasUsers)
                {
                    var hubContext = GetHubContext();
                    var groupName = meetingId.ToString().ToLower();
                    // Each file produces two messages in order, OnAddDocument and then
                    // OnSetDocumentFile, both under the fixed "Documents" folder name.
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
                // The delete is broadcast whenever users are connected, whatever the returned
                // result.
                ExecuteMeetingAction(meetingId, meeting => result = meeting.DeleteDocument(fileName, out serverTimestamp, out hasUsers), createIfNotExists: true);
                if (hasUsers)
                {
                    var hubContext = GetHubContext();
                    var groupName = meetingId.ToString().ToLower();
                    hubContext.Clients.Group(groupName).OnDeleteDocument(fileName, folderName, user, serverTimestamp);
                }
                return result;
            }
            finally { DisposeMeetingIfWithoutUsers(meetingId); }
        }

        /// <summary>
        /// A user write action only runs if the caller's device is in the meeting and holds at
        /// least one of the required groups as a role. If no groups are given, any user in the
        /// meeting passes. Otherwise UnauthorizedAccessException is thrown, which the hub methods
        /// catch and answer with false or an empty result.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ExecuteUserWriteAction(MeetingConnectionIdentity meetingConnection, Action<MeetingData> action, params string[] requiredGroupName)
        {
            // A null action or connection returns silently without reaching the meeting, so no
            // UnauthorizedAccessException is thrown in that case.
            if (action == null || meetingConnection == null)
                return;

            // No createIfNotExists is passed, so a meeting that is not loaded is not created and
            // the action does not run; meetingsLock stays held in read or upgradeable mode while
            // the meeting lock is taken inside it.
            ExecuteMeetingAction(meetingConnection.MeetingId, meeting =>
            {
                // The permission check and the action run under the meeting's write lock, so the
                // user's rights cannot change halfway through.
                meeting.Lock.EnterWriteLock();
                try
                {
                    CheckUserRoles(meeting, meetingConnection, requiredGroupName);
                    action.Invoke(meeting);
                }
                finally { meeting.Lock.ExitWriteLock(); }
            });
        }

        /// <summary>
        /// This is the same as the write check, but holds only the meeting's read lock, so the
        /// action must not change the meeting.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ExecuteUserReadAction(MeetingConnectionIdentity meetingConnection, Action<MeetingData> action, params string[] requiredGroupName)
        {
            if (action == null || meetingConnection == null)
                return;

            ExecuteMeetingAction(meetingConnection.MeetingId, meeting =>
            {
                // Readers can run side by side here, but each one blocks ExecuteUserWriteAction on
                // the same meeting until it finishes.
                meeting.Lock.EnterReadLock();
                try
                {
                    CheckUserRoles(meeting, meetingConnection, requiredGroupName);
                    action.Invoke(meeting);
                }
                finally { meeting.Lock.ExitReadLock(); }
            });
        }

        /// <summary>
        /// Both the user lookup and the role test throw UnauthorizedAccessException, so a failed
        /// check leaves the action unrun.
        /// </summary>
        private static void CheckUserRoles(MeetingData meeting, MeetingConnectionIdentity meetingConnection, string[] requiredGroupName)
        {
            var meetingUser = meeting.FindUserInfo(meetingConnection.User.DeviceUniqueId);
            // && binds tighter than ||, so a missing user always fails, and roles are checked only
            // when groups are given. Example: required {"Moderator", "Editor"} with roles
            // {"editor"} passes, because matching ignores case; roles that are null fail whenever
            // groups are required.
            if (meetingUser == null || requiredGroupName?.Any() == true && !requiredGroupName.Any(groupName => meetingUser.Roles?.Contains(groupName, StringComparer.OrdinalIgnoreCase) == true))
                throw new UnauthorizedAccessException();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ExecuteMeetingAction(Guid meetingId, Action<MeetingData> action, bool createIfNotExists = false)
        {
            // Fast path under the shared read lock: the action runs while the lock is held, so
            // DisposeMeeting and DeleteMeeting wait for it to finish.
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

            // When the meeting is missing and creation is not allowed, the method returns without
            // running the action, and callers keep their default values.
            if (createIfNotExists)
            {
                // Only one thread at a time can hold the upgradeable lock, so two callers creating
                // the same meeting queue here, and the second finds the first one's entry at the
                // re-check.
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

                    // The action on a new meeting runs after the write lock is released but still
                    // under the upgradeable lock, so readers can proceed while it runs.
                    action.Invoke(meeting);
                }
                finally { meetingsLock.ExitUpgradeableReadLock(); }
            }
        }
    }
}
