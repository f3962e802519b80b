/*
 * Runs the SignalR hub calls for meeting chat and polls. Each method first reads the caller's
 * meeting connection from the access token. It then either calls a chat or poll service from
 * ServiceLocator, disposing the service afterwards, or reads and changes the meeting data's
 * CurrentPoll. A poll belongs to the device that set it: only that device can replace or stop the
 * active poll, and it gets null from GetCurrentPollResult. Changes to CurrentPoll are made under
 * the meeting data's write lock.
 */
using Microsoft.AspNet.SignalR;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SOLRITRA.Core.Hubs
{
    public partial class MeetingHub : Hub<IMeetingClient>, IMeetingHub
    {
        /// <summary>
        /// Sends a chat message as the calling user, passing the device id from the token along
        /// with the text and optional file id, and returns the service result unchanged.
        /// </summary>
        public async Task<MeetingChatMessageInfo> CreateChatUserMessage(string message, string fileId)
        {
            var meetingConnection = this.GetMeetingConnectionIdentityFromAccessToken();
            var deviceUniqueId = this.GetUserFromAccessToken().DeviceUniqueId;
            // The await stays inside the using block, so the service is disposed only after the
            // asynchronous call has completed.
            using (var chatManager = ServiceLocator.Default.Resolve<IMeetingChatService>())
            {
                var result = await Task.Run(() => chatManager.CreateChatUserMessageAsync(meetingConnection.MeetingId, meetingConnection.User, deviceUniqueId, message, fileId));
                return result;
            }
        }

        /// <summary>
        /// Deletes a message on behalf of the calling user; the returned flag comes straight from
        /// the service.
        /// </summary>
        public async Task<bool> DeleteChatMessage(Guid messageId)
        {
            var meetingConnection = this.GetMeetingConnectionIdentityFromAccessToken();
            using (var chatManager = ServiceLocator.Default.Resolve<IMeetingChatService>())
            {
                return await Task.Run(() => chatManager.DeleteChatMessageAsync(meetingConnection.MeetingId, messageId, meetingConnection.User));
            }
        }

        /// <summary>
        /// Deletes a message of the device named by deviceUniqueId, acting as the calling user.
        /// </summary>
        public async Task<bool> DeleteChatUserMessage(string deviceUniqueId, Guid messageId)
        {
            var meetingConnection = this.GetMeetingConnectionIdentityFromAccessToken();
            var connectionIds = new List<string>();
            // A null or empty id skips the lookup; otherwise the id is lowered before it is looked
            // up in UserInfos.
            if (string.IsNullOrEmpty(deviceUniqueId) == false)
            {
                var meetingData = this.GetMeetingData(meetingConnection);

                if (meetingData.UserInfos.TryGetValue(deviceUniqueId.ToLower(), out var user))
                {
                    connectionIds.AddRange(user.ConnectionIds);
                }
            }
            using (var chatManager = ServiceLocator.Default.Resolve<IMeetingChatService>())
            {
                return await Task.Run(() => chatManager.DeleteChatUserMessageAsync(meetingConnection.MeetingId, messageId, meetingConnection.User, deviceUniqueId));
            }
        }

        /// <summary>
        /// Records the caller's answer to the active poll, and drops the response without error
        /// when no poll is active. The method is synchronous and blocks on the service call through
        /// .Result.
        /// </summary>
        public void SetPollResponse(UserPollItemResponse itemResponse)
        {
            var meetingConnection = this.GetMeetingConnectionIdentityFromAccessToken();
            var meetingData = this.GetMeetingData(meetingConnection);
            if (meetingData.CurrentPoll != null)
            {
                var creatorUser = meetingData.FindUserInfo(meetingData.CurrentPoll.CreatedByDeviceUniqueId);

                using (var pollService = ServiceLocator.Default.Resolve<IMeetingPollService>())
                {
                    try
                    {
                        // Any exception, including one that .Result wraps in an
                        // AggregateException, is logged rather than passed back to the client.
                        _ = Task.Run(() => pollService.SetPollResponseAsync(meetingConnection.MeetingId, meetingConnection.User, itemResponse)).Result;
                    }
                    catch (Exception exc)
                    {
                        var siteLogger = ServiceLocator.Default.Resolve<ISiteLogger>();
                        siteLogger?.Error(exc);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the active poll with the caller's responses. Returns null when no poll is active
        /// or when the caller is the poll's creator, with device ids compared case-insensitively.
        /// </summary>
        public UserPollResponseInfo GetCurrentPollResult()
        {
            var meetingConnection = this.GetMeetingConnectionIdentityFromAccessToken();
            var meetingData = this.GetMeetingData(meetingConnection);
            if ((meetingData.CurrentPoll != null) && !string.Equals(meetingConnection.User.DeviceUniqueId, meetingData.CurrentPoll.CreatedByDeviceUniqueId, StringComparison.OrdinalIgnoreCase))
            {
                var result = new UserPollResponseInfo();
                result.Poll = meetingData.CurrentPoll;

                using (var pollService = ServiceLocator.Default.Resolve<IMeetingPollService>())
                {
                    try
                    {
                        // If this call fails, the error is logged and the result is still returned
                        // with its Poll set but UserResponses left unassigned.
                        result.UserResponses = Task.Run(() => pollService.GetPollResponsesAsync(meetingConnection.MeetingId, meetingConnection.User)).Result;
                    }
                    catch (Exception exc)
                    {
                        var siteLogger = ServiceLocator.Default.Resolve<ISiteLogger>();
                        siteLogger?.Error(exc);
                    }
                }
                return result;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Starts or replaces the active poll, or clears it when poll is null. This is allowed only
        /// when no poll is active or the caller created the current one; otherwise the method
        /// returns false.
        /// </summary>
        public bool SetPoll(PollInfo poll)
        {
            var meetingConnection = this.GetMeetingConnectionIdentityFromAccessToken();
            var meetingData = this.GetMeetingData(meetingConnection);
            var started = false;
            // This ownership check reads CurrentPoll before the write lock is taken.
            if ((meetingData.CurrentPoll == null) || string.Equals(meetingConnection.User.DeviceUniqueId, meetingData.CurrentPoll.CreatedByDeviceUniqueId, StringComparison.OrdinalIgnoreCase))
            {
                meetingData.Lock.EnterWriteLock();
                try
                {
                    if (poll != null)
                    {
                        // Stamping the caller's device id here is what later lets only this device
                        // stop or replace the poll.
                        poll.CreatedByDeviceUniqueId = meetingConnection.User.DeviceUniqueId;
                    }
                    meetingData.CurrentPoll = poll;

                    using (var pollService = ServiceLocator.Default.Resolve<IMeetingPollService>())
                    {
                        // Stored responses are deleted first, and the new poll is saved to the
                        // service only if that deletion reports success.
                        if (Task.Run(() => pollService.DeleteAllPollResponsesAsync(meetingConnection.MeetingId)).Result)
                        {
                            _ = Task.Run(() => pollService.SetPollAsync(meetingConnection.MeetingId, meetingConnection.User, poll)).Result;
                        }
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    meetingData.Lock.ExitWriteLock();
                    // Because started is set in finally, the method returns true once the
                    // ownership check passes, even if a service call threw.
                    started = true;
                }
            }
            return started;
        }

        /// <summary>
        /// Clears the active poll when pollId matches it and the caller created it. Otherwise it
        /// returns false, including when no poll is active, because the null-conditional comparison
        /// then yields false.
        /// </summary>
        public bool StopPoll(Guid pollId)
        {
            var meetingConnection = this.GetMeetingConnectionIdentityFromAccessToken();
            var meetingData = this.GetMeetingData(meetingConnection);
            var stopped = false;
            if (meetingData.CurrentPoll?.PollId == pollId)
            {
                if (string.Equals(meetingConnection.User.DeviceUniqueId, meetingData.CurrentPoll.CreatedByDeviceUniqueId, StringComparison.OrdinalIgnoreCase))
                {
                    meetingData.Lock.EnterWriteLock();
                    try
                    {
                        // Only the in-memory poll is cleared here; stored responses are not
                        // touched until a later SetPoll deletes them.
                        meetingData.CurrentPoll = null;
                    }
                    finally
                    {
                        meetingData.Lock.ExitWriteLock();
                        stopped = true;
                    }
                }
            }
            return stopped;
        }
    }
}
