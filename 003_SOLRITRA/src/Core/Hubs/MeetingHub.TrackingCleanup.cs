using System;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using SOLRITRA.Core.Common;

namespace SOLRITRA.Core.Hubs {
    public partial class MeetingHub: Hub<IMeetingClient>, IMeetingHub {
        #region Fields

        #endregion
        #region Methods

        /// <summary>
        /// Hub method callable by clients; clears stored connection records for every meeting. Any
        /// exception is logged and swallowed, so the caller always sees success.
        /// </summary>
        public async Task ClearAllConnections() {
            try {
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
        /// The meeting id, flag and count are passed through unchecked.
        /// </summary>
        public  async Task UpdateMeetingData(Guid meetingId, bool hasData, int documentsCount) {
            try {

                using (var service = ServiceLocator.Default.Resolve<IMeetingTrackerService>()) {
                    await Task.Run(() => service.UpdateMeetingDataAsync(meetingId, hasData, documentsCount));
                }
            } catch (Exception e) {
                var logger = ServiceLocator.Default.Resolve<ISiteLogger>();
                logger?.Error(e);
            }
        }



        #endregion
        #region Properties
        #endregion
    }
}
