using System;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;

namespace SOLRITRA.Core.Hubs {
    public partial class MeetingHub: Hub<IMeetingClient>, IMeetingHub {
        #region Fields

        #endregion
        #region Methods

        /// <summary>
        /// Hub method callable by clients with the "Hub" role; clears stored connection records for
        /// every meeting. Any exception, a refused caller's too, is logged and swallowed, so the
        /// caller always sees success.
        /// </summary>
        public async Task ClearAllConnections() {
            try {
                if ((Context.User.Identity as MeetingConnectionIdentity)?.User?.IsHub != true)
                    throw new UnauthorizedAccessException();
                using (var service = ServiceLocator.Default.Resolve<IMeetingTrackerService>()) {
                    // Task.Run unwraps the returned task, so the await finishes only when the
                    // clear completes, before the using block disposes the service.
                    await Task.Run(() => service.ClearAllConnectionsAsync());
                }
            }
            catch (Exception e) {
                // Resolved only on failure; if no logger is registered the error is silently
                // dropped.
                var logger = ServiceLocator.Default.Resolve<ISiteLogger>();
                logger?.Error(e);
            }
        }

        public async Task ClearConnections(Guid meetingId) {
            try {
                CheckOwnMeetingModerator(meetingId);
                using (var service = ServiceLocator.Default.Resolve<IMeetingTrackerService>()) {
                    await Task.Run(() => service.ClearConnectionsAsync(meetingId));
                }
            }
            catch(Exception e) {
                var logger = ServiceLocator.Default.Resolve<ISiteLogger>();
                logger?.Error(e);
            }
        }

        /// <summary>
        /// Only a moderator of the given meeting may change its flag and count.
        /// </summary>
        public  async Task UpdateMeetingData(Guid meetingId, bool hasData, int documentsCount) {
            try {
                CheckOwnMeetingModerator(meetingId);

                using (var service = ServiceLocator.Default.Resolve<IMeetingTrackerService>()) {
                    await Task.Run(() => service.UpdateMeetingDataAsync(meetingId, hasData, documentsCount));
                }
            } catch (Exception e) {
                var logger = ServiceLocator.Default.Resolve<ISiteLogger>();
                logger?.Error(e);
            }
        }


        /// <summary>
        /// Throws UnauthorizedAccessException unless the caller is a moderator of the given meeting.
        /// </summary>
        private void CheckOwnMeetingModerator(Guid meetingId) {
            var identity = Context.User.Identity as MeetingConnectionIdentity;
            if (identity?.MeetingId != meetingId || identity.User?.IsModerator != true)
                throw new UnauthorizedAccessException();
        }

        #endregion
        #region Properties
        #endregion
    }
}
