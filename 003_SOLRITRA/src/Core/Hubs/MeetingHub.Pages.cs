/*
 * Hub methods that let a meeting participant change shared page state (strokes, backgrounds,
 * thumbnails, grid type, page selection and deletion) and the meeting's web-conference flag. Each
 * method follows one pattern: check its input, run the change through ExecuteUserWriteAction with
 * the "Writer" and "Moderator" role names, then broadcast it to the meeting's SignalR group. The
 * callback to other clients goes out only after ExecuteUserWriteAction returns without throwing,
 * so a rejected or failed write is never relayed. The caller gets true on success and false on bad
 * input or on any exception.
 */
using System;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;

namespace SOLRITRA.Core.Hubs {
    public partial class MeetingHub : Hub<IMeetingClient>, IMeetingHub {
        /// <summary>
        /// Older stroke entry point taking full StrokeData; callers are directed to ShortPageDraw,
        /// which follows the same flow with ShortStrokeData.
        /// </summary>
        [Obsolete("This property is obsolete. Use ShortPageDraw instead.")]
        public bool PageDraw(string pageKey, StrokeData data) {
            // This check sits outside the try block, so a blank key or null stroke returns false
            // without logging or touching the meeting data.
            if (string.IsNullOrWhiteSpace(pageKey) || data == null) return false;

            try {
                var serverTimestamp = default(DateTimeOffset);
                var identity = Context.User.Identity as MeetingConnectionIdentity;

                // The write runs before the broadcast; if it throws, control jumps to a catch
                // block, so clients are never told about a change that was not applied.
                ExecuteUserWriteAction(identity, (meetingData) => meetingData.PageDraw(pageKey, data), new[] { "Writer", "Moderator" });
                // The group name is the meeting id in lower case, and the caller's connection id
                // is excluded, so every other connection in the meeting gets the stroke but the
                // sender does not get its own echo.
                Clients.Group(identity.MeetingId.ToString().ToLower(), Context.ConnectionId).OnPageDraw(pageKey, data, identity.User, serverTimestamp);
                return true;
            } catch (UnauthorizedAccessException) {
            } catch (Exception ex) {
                // The logger is resolved only when an error happens; if resolution yields null,
                // the null-conditional call skips logging and the method still returns false.
                var logger = ServiceLocator.Default.Resolve<ISiteLogger>();
                logger?.Error(ex);
            }

            return false;
        }

        /// <summary>
        /// Same flow as PageDraw, but it takes the compact ShortStrokeData and sends
        /// OnShortPageDraw to the other clients.
        /// </summary>
        public bool ShortPageDraw(string pageKey, ShortStrokeData data) {
            if (string.IsNullOrWhiteSpace(pageKey) || data == null) return false;

            try {
                var serverTimestamp = default(DateTimeOffset);
                var identity = Context.User.Identity as MeetingConnectionIdentity;

                // This calls the PageDraw overload on the meeting data that takes ShortStrokeData.
                ExecuteUserWriteAction(identity, (meetingData) => meetingData.PageDraw(pageKey, data), new[] { "Writer", "Moderator" });
                Clients.Group(identity.MeetingId.ToString().ToLower(), Context.ConnectionId)
                    .OnShortPageDraw(pageKey, data, identity.User, serverTimestamp);
                return true;
            } catch (UnauthorizedAccessException) {
            } catch (Exception ex) {
                var logger = ServiceLocator.Default.Resolve<ISiteLogger>();
                logger?.Error(ex);
            }

            return false;
        }

        /// <summary>
        /// Only pageKey is checked; hexColor goes to the meeting data and to clients unchanged,
        /// including null or empty values.
        /// </summary>
        public bool SetPageBackground(string pageKey, string hexColor) {
            try {
                if (string.IsNullOrWhiteSpace(pageKey)) return false;

                var serverTimestamp = default(DateTimeOffset);
                var identity = Context.User.Identity as MeetingConnectionIdentity;

                ExecuteUserWriteAction(identity, (meetingData) => meetingData.PageBackgroundColor(pageKey, hexColor), new[] { "Writer", "Moderator" });
                Clients.Group(identity.MeetingId.ToString().ToLower(), Context.ConnectionId).OnSetPageBackground(pageKey, hexColor, identity.User, serverTimestamp);
                return true;
            } catch (UnauthorizedAccessException) {
            } catch (Exception ex) {
                var logger = ServiceLocator.Default.Resolve<ISiteLogger>();
                logger?.Error(ex);
            }

            return false;
        }

        /// <summary>
        /// Links a stored file, identified by fileId, to the page as its thumbnail; an empty Guid
        /// is not rejected here.
        /// </summary>
        public bool SetPageThumb(string pageKey, Guid fileId) {
            try {
                if (string.IsNullOrWhiteSpace(pageKey)) return false;

                var serverTimestamp = default(DateTimeOffset);
                var identity = Context.User.Identity as MeetingConnectionIdentity;

                ExecuteUserWriteAction(identity, (meetingData) => meetingData.SetPageThumb(pageKey, fileId), new[] { "Writer", "Moderator" });
                Clients.Group(identity.MeetingId.ToString().ToLower(), Context.ConnectionId).OnSetPageThumb(pageKey, fileId, identity.User, serverTimestamp);
                return true;
            } catch (UnauthorizedAccessException) {
            } catch (Exception ex) {
                var logger = ServiceLocator.Default.Resolve<ISiteLogger>();
                logger?.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Sets a file as the page background; like SetPageThumb, only the page key is validated
        /// before the write.
        /// </summary>
        public bool SetPageBackgroundFile(string pageKey, Guid fileId) {
            try {
                if (string.IsNullOrWhiteSpace(pageKey)) return false;

                var serverTimestamp = default(DateTimeOffset);
                var identity = Context.User.Identity as MeetingConnectionIdentity;

                ExecuteUserWriteAction(identity, (meetingData) => meetingData.SetPageBackgroundFile(pageKey, fileId), new[] { "Writer", "Moderator" });
                Clients.Group(identity.MeetingId.ToString().ToLower(), Context.ConnectionId).OnSetPageBackgroundFile(pageKey, fileId, identity.User, serverTimestamp);
                return true;
            } catch (UnauthorizedAccessException) {
            } catch (Exception ex) {
                var logger = ServiceLocator.Default.Resolve<ISiteLogger>();
                logger?.Error(ex);
            }

            return false;
        }

        /// <summary>
        /// Applies to the whole meeting rather than to one page, so there is no key to check and it
        /// goes straight to the role-gated write.
        /// </summary>
        public bool SetWebConferenceStatus(bool isActive) {
            try {
                var serverTimestamp = default(DateTimeOffset);
                var identity = Context.User.Identity as MeetingConnectionIdentity;

                ExecuteUserWriteAction(identity, (meetingData) => meetingData.SetWebConferenceStatus(isActive), new[] { "Writer", "Moderator" });
                Clients.Group(identity.MeetingId.ToString().ToLower(), Context.ConnectionId).OnSetWebConferenceStatus(isActive, identity.User, serverTimestamp);
                return true;
            } catch (UnauthorizedAccessException) {
            } catch (Exception ex) {
                var logger = ServiceLocator.Default.Resolve<ISiteLogger>();
                logger?.Error(ex);
            }

            return false;
        }

        /// <summary>
        /// Here the key check comes after the identity lookup, but it still returns false before
        /// any write or broadcast.
        /// </summary>
        public bool SetPageGridType(string pageKey, GridType gridType) {
            try {
                var serverTimestamp = default(DateTimeOffset);
                var identity = Context.User.Identity as MeetingConnectionIdentity;

                if (string.IsNullOrWhiteSpace(pageKey)) return false;
                ExecuteUserWriteAction(identity, (meetingData) => meetingData.SetPageGridType(pageKey, gridType), new[] { "Writer", "Moderator" });
                Clients.Group(identity.MeetingId.ToString().ToLower(), Context.ConnectionId).OnSetPageGridType(pageKey, gridType, identity.User, serverTimestamp);
                return true;
            } catch (UnauthorizedAccessException) {
            } catch (Exception ex) {
                var logger = ServiceLocator.Default.Resolve<ISiteLogger>();
                logger?.Error(ex);
            }

            return false;
        }

        /// <summary>
        /// Records which page is selected and tells the other participants about it.
        /// </summary>
        public bool SelectPage(string pageKey) {
            try {
                if (string.IsNullOrWhiteSpace(pageKey)) return false;
                var serverTimestamp = default(DateTimeOffset);
                var identity = Context.User.Identity as MeetingConnectionIdentity;

                ExecuteUserWriteAction(identity, (meetingData) => meetingData.SelectPage(pageKey), new[] { "Writer", "Moderator" });
                Clients.Group(identity.MeetingId.ToString().ToLower(), Context.ConnectionId).OnSelectPage(pageKey, identity.User, serverTimestamp);
                return true;
            } catch (UnauthorizedAccessException) {
            } catch (Exception ex) {
                var logger = ServiceLocator.Default.Resolve<ISiteLogger>();
                logger?.Error(ex);
            }

            return false;
        }

        /// <summary>
        /// Removes the page from the meeting data, then tells the other clients; the sender is
        /// excluded like every other broadcast here.
        /// </summary>
        public bool DeletePage(string pageKey) {
            try {
                if (string.IsNullOrWhiteSpace(pageKey)) return false;
                var serverTimestamp = default(DateTimeOffset);
                var identity = Context.User.Identity as MeetingConnectionIdentity;

                ExecuteUserWriteAction(identity, (meetingData) => meetingData.DeletePage(pageKey), new[] { "Writer", "Moderator" });
                Clients.Group(identity.MeetingId.ToString().ToLower(), Context.ConnectionId).OnDeletePage(pageKey, identity.User,serverTimestamp);
                return true;
            } catch (UnauthorizedAccessException) {
            } catch (Exception ex) {
                // Same logging as the other methods, written as one chained null-conditional call.
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex);
            }

            return false;
        }
    }
}
