/*
 * Manages roles for meeting participants and relays whiteboard page actions (drawing, erasing,
 * page background, ending a shown file) between the caller and other clients. Each action first
 * updates or forwards through the shared meetingData; the role, drawing and background actions
 * also send to HubNodeClient when one exists. For drawing and background changes, the server
 * pushes to meeting admins and the browser clients group itself only when no hub node handles the
 * relay. Every page action except an empty erase ends by acknowledging the caller with the server
 * timestamp. Role changes are broadcast to all clients, listing only the devices whose roles
 * actually changed.
 */
using Microsoft.AspNet.SignalR;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Common.Client;
using SOLRITRA.Core.Database;
using SOLRITRA.Core.DataTransfers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Ink;
using System.Windows.Media;
using SOLRITRA.Core.HubsNode;
using System.Windows;

namespace SOLRITRA.Core.Hubs
{
    [MeetingAuthorize]
    public partial class MeetingHub : Hub<IMeetingClient>, IMeetingHub
    {
        /// <summary>
        /// Callers whose identity is not an IDeviceIdentity are silently ignored. The full list
        /// goes to the hub node before any local filtering, so the node receives even ids that are
        /// skipped here.
        /// </summary>
        public void AddRoleToUsers(List<string> devicesUniqueIds, string roleName)
        {
            if (!(Context.User.Identity is IDeviceIdentity))
                return;

            List<string> addedConnections = new List<string>();
            bool checkWriters = roleName.Equals(Roles.WRITER_ROLE_NAME, StringComparison.OrdinalIgnoreCase);
            DateTimeOffset serverTimestamp;

            if (this.meetingData.HubNodeClient != null)
                this.meetingData.HubNodeClient.AddRoleToUsers(devicesUniqueIds, roleName);

            foreach (string deviceUniqueId in devicesUniqueIds)
            {
                if (string.IsNullOrEmpty(deviceUniqueId))
                    continue;

                MeetingUserInfo meetingUserInfo = meetingData.FindUserInfo(deviceUniqueId);

                if (meetingUserInfo.Roles == null)
                    meetingUserInfo.Roles = new List<string>();

                if (checkWriters)
                {
                    // The count covers every user in the meeting and is recomputed on each pass,
                    // so writers added earlier in this loop count too. With MaxWriters 2, one
                    // existing writer and three requested ids, the first id is added (1 < 2) and
                    // the other two are skipped (2 >= 2).
                    if (meetingData.UserInfos.Count(kv => kv.Value.Roles != null && kv.Value.Roles.Contains(Roles.WRITER_ROLE_NAME, StringComparer.OrdinalIgnoreCase)) >= meetingData.Meeting.MaxWriters)
                        continue;
                }

                if (meetingUserInfo.Roles.Contains(roleName, StringComparer.OrdinalIgnoreCase))
                    continue;

                meetingUserInfo.Roles.Add(roleName);
                addedConnections.Add(deviceUniqueId);
            }

            serverTimestamp = DateTimeOffset.Now;
            // Only ids whose roles changed are sent, and the broadcast still goes out when that
            // list is empty.
            Clients.All.RoleAdded(addedConnections, roleName, serverTimestamp);
        }

        /// <summary>
        /// Follows the same steps as AddRoleToUsers, but no limit applies to removal.
        /// </summary>
        public void RemoveRoleFromUsers(List<string> devicesUniqueIds, string roleName)
        {
            if (!(Context.User.Identity is IDeviceIdentity))
                return;

            List<string> removedConnections = new List<string>();
            DateTimeOffset serverTimestamp;

            if (this.meetingData.HubNodeClient != null)
                this.meetingData.HubNodeClient.RemoveRoleFromUsers(devicesUniqueIds, roleName);

            foreach (string deviceUniqueId in devicesUniqueIds)
            {
                if (string.IsNullOrEmpty(deviceUniqueId))
                    continue;

                MeetingUserInfo meetingUserInfo = meetingData.FindUserInfo(deviceUniqueId);

                if (meetingUserInfo.Roles == null || !meetingUserInfo.Roles.Contains(roleName, StringComparer.OrdinalIgnoreCase))
                    continue;

                // Removes every case variant of the role, so "Writer" and "writer" would both go.
                meetingUserInfo.Roles.RemoveAll(n => n.Equals(roleName, StringComparison.OrdinalIgnoreCase));
                removedConnections.Add(deviceUniqueId);
            }

            serverTimestamp = DateTimeOffset.Now;
            Clients.All.RoleRemoved(removedConnections, roleName, serverTimestamp);
        }

        public void LocalPageDraw(string pageKey, StrokeData data)
        {
            // The stroke is stored on the page before any relay, so the meeting's page is updated
            // even when broadcasting fails.
            this.meetingData.Meeting.GetOrAddPage(pageKey).AddStroke(data);

            DateTimeOffset serverTimestamp = DateTimeOffset.Now;

            IHubContext<IMeetingClient> meetingHubContext = GlobalHost.ConnectionManager.GetHubContext<MeetingHub, IMeetingClient>();

            // A false return from PageDraw is treated the same as having no hub node, so the
            // server does the relay itself.
            if (this.meetingData.HubNodeClient != null && this.meetingData.HubNodeClient.PageDraw(pageKey, data)) //Hub nodes are available
            {
                if (this.meetingData.Meeting.RecordStrokes)
                    this.meetingData.Meeting.SaveData();
            }
            else //No hub node is online
            {
                if (this.meetingData.Meeting.RecordStrokes)
                    this.meetingData.Meeting.SaveData();

                meetingHubContext.Clients.Users(GetMeetingAdminIdentities()).RemotePageDraw(pageKey, data, serverTimestamp);

                try
                {
                    // Failures when sending to browser clients are swallowed so that the caller is
                    // still acknowledged.
                    meetingHubContext.Clients.Group(Constants.BROWSER_CLIENTS_GROUP_NAME).BroadcastRemotePageDraw(pageKey, data, serverTimestamp);
                }
                catch { }
            }

            // The caller's acknowledgment carries the same timestamp that was sent to the other
            // clients.
            Status status = Clients.Caller.PageDraw(serverTimestamp);
        }

        /// <summary>
        /// Expands the compact stroke into one full StrokeData per point, so the stored page holds
        /// the same shape as from LocalPageDraw.
        /// </summary>
        public void LocalPageShortDraw(string pageKey, ShortStrokeData data)
        {
            if (this.meetingData.HubNodeClient != null)
                this.meetingData.HubNodeClient.ShortPageDraw(pageKey, data);

            MeetingPage page = this.meetingData.Meeting.GetOrAddPage(pageKey);
            // A mode value of 20 is stored as Draw with IsHighlighter set. Any other value is
            // converted with Draw passed as the default.
            bool isHighlighter = (data.Mode == 20);
            StrokeMode mode = !isHighlighter ? Converter.ToEnum(data.Mode, StrokeMode.Draw) : StrokeMode.Draw;
            int lastIndex = data.Points.Count - 1;

            for (int i = 0; i <= lastIndex; i++) //Add the points to meeting's page
            {
                // Only the last point carries data.State, and earlier points get StrokeState.None.
                // For three points, indices 0 and 1 are None and index 2 gets the state. Rect,
                // Tag, UID and the drawing attributes are shared by every point.
                StrokeData fullPrecisionData = new StrokeData() { UID = data.UID, Point = new Point(data.Points[i].X, data.Points[i].Y), Size = data.Rect, State = (i == lastIndex ? (StrokeState)data.State : StrokeState.None), Mode = mode, PressureFactor = data.Points[i].PressureFactor, Time = DateTime.Now, Tag = data.Tag };
                fullPrecisionData.DrawingAttributes = new DrawingAttributes() { IsHighlighter = isHighlighter, Width = data.DrawSize.Width, Height = data.DrawSize.Height, Color = data.DrawColor };

                page.AddStroke(fullPrecisionData);
            }

            // The page is saved only when the incoming state is 0.
            if (data.State == 0)
                this.meetingData.Meeting.SaveData(5000);

            DateTimeOffset serverTimestamp = DateTimeOffset.Now;

            IHubContext<IMeetingClient> meetingHubContext = GlobalHost.ConnectionManager.GetHubContext<MeetingHub, IMeetingClient>();

            // Unlike LocalPageDraw, the hub node's result is not checked, so the server skips its
            // own relay whenever any node client exists.
            if (this.meetingData.HubNodeClient == null) //No hub node is online
            {
                meetingHubContext.Clients.Users(GetMeetingAdminIdentities()).RemotePageShortDraw(pageKey, data, serverTimestamp);

                try
                {
                    meetingHubContext.Clients.Group(Constants.BROWSER_CLIENTS_GROUP_NAME).BroadcastRemotePageShortDraw(pageKey, data, serverTimestamp);
                }
                catch { }
            }

            // The acknowledgment uses the same PageDraw callback as full strokes.
            Status status = Clients.Caller.PageDraw(serverTimestamp);
        }

        /// <summary>
        /// An empty array returns without acknowledging the caller. Erasures are not stored, not
        /// sent to the hub node and not sent to browser clients. Each stroke goes to admins as its
        /// own message, and the admin list is rebuilt for each stroke.
        /// </summary>
        public void LocalPageErasing(string pageKey, StrokeData[] data)
        {
            if (data.Length == 0)
                return;

            DateTimeOffset serverTimestamp = DateTimeOffset.Now;

            IHubContext<IMeetingClient> meetingHubContext = GlobalHost.ConnectionManager.GetHubContext<MeetingHub, IMeetingClient>();

            foreach (StrokeData d in data)
                meetingHubContext.Clients.Users(GetMeetingAdminIdentities()).RemotePageStrokeErasing(pageKey, d, serverTimestamp);

            Status status = Clients.Caller.PageStrokeErasing(serverTimestamp);
        }
        
        public void LocalSetPageBackground(string pageKey, string hexColor)
        {
            if (this.meetingData.HubNodeClient != null)
                this.meetingData.HubNodeClient.SetPageBackground(pageKey, hexColor);

            // The color is stored and saved whether or not a hub node exists.
            this.meetingData.Meeting.GetOrAddPage(pageKey).Background = hexColor;
            
            this.meetingData.Meeting.SaveData(5000);

            DateTimeOffset serverTimestamp = DateTimeOffset.Now;

            IHubContext<IMeetingClient> meetingHubContext = GlobalHost.ConnectionManager.GetHubContext<MeetingHub, IMeetingClient>();

            if (this.meetingData.HubNodeClient == null) //No hub node is online
            {
                meetingHubContext.Clients.Users(GetMeetingAdminIdentities()).RemoteSetPageBackground(pageKey, hexColor, serverTimestamp);

                try
                {
                    meetingHubContext.Clients.Group(Constants.BROWSER_CLIENTS_GROUP_NAME).BroadcastRemoteSetPageBackground(pageKey, hexColor, serverTimestamp);
                }
                catch { }
            }

            Status status = Clients.Caller.SetPageBackground(serverTimestamp);
        }

        /// <summary>
        /// Unlike the drawing methods, admins and browser clients are notified even when a hub node
        /// is present. fileId and pageKey are only passed on to clients.
        /// </summary>
        public void LocalEndShow(Guid fileId, string pageKey)
        {
            this.meetingData.Meeting.CloseAppearedFile();

            IHubContext<IMeetingClient> meetingHubContext = GlobalHost.ConnectionManager.GetHubContext<MeetingHub, IMeetingClient>();
            var adminIdentities = GetMeetingAdminIdentities();
            DateTimeOffset serverTimestamp = DateTimeOffset.Now;

            if (this.meetingData.HubNodeClient != null)
                this.meetingData.HubNodeClient.EndAppearFile();

            meetingHubContext.Clients.Users(adminIdentities).RemoteEndAppearFile(fileId, pageKey, serverTimestamp);

            try
            {
                meetingHubContext.Clients.Group(Constants.BROWSER_CLIENTS_GROUP_NAME).BroadcastRemoteEndAppearFile(fileId, pageKey, serverTimestamp);
            }
            catch { }

            Status status = Clients.Caller.EndAppearFile(serverTimestamp);
        }
        
        #region Private Methods
        /// <summary>
        /// Builds a SignalR user identity for each user holding the admin role, such as
        /// IDENTITY_PREFIX followed by "abc" for key "abc". Here the role is matched with the
        /// default comparison, not the ignore-case comparison used for other roles. It returns an
        /// empty array when there are no admins.
        /// </summary>
        private string[] GetMeetingAdminIdentities()
        {
            List<string> adminIdentities = new List<string>();
            adminIdentities.AddRange(
                from kv in this.meetingData.UserInfos
                where kv.Value.Roles != null && kv.Value.Roles.Contains(Roles.MEETING_ADMIN_ROLE_NAME)
                select string.Concat(Constants.IDENTITY_PREFIX, kv.Key)
            );
            return adminIdentities.ToArray();
        }
        #endregion
    }
}
