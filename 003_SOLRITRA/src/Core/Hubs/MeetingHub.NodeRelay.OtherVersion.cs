/*
 * Handles meeting actions sent by clients: ink strokes, page selection, page cloning, page
 * elements, document pages, web conference status and poll answers. Most of these methods follow
 * one pattern. They record a server timestamp, then check permission and existence against the
 * meeting from GetUserMeeting (organizers always pass, others only while LockNavigation is false).
 * Only then does a local action update the meeting and relay an event to the caller's meeting
 * group through the hub node connection. The nested ConnectionTracker periodically sweeps
 * heartbeat connections: it disconnects dead ones, reports live ones and clears all meeting data
 * once none remain.
 */
namespace SOLRITRA.Core.Hubs
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNet.SignalR;
    using Microsoft.AspNet.SignalR.Hubs;
    using NLog;
    using System.Runtime.Caching;
    using Microsoft.AspNet.SignalR.Messaging;
    using SOLRITRA.Core;
    using SOLRITRA.Core.Entities;
    using SOLRITRA.Core.Interfaces;
    using SOLRITRA.Core.Constant;
    using SOLRITRA.Core.ViewModels;
    using SOLRITRA.Extensions;
    using SOLRITRA.Core.Common;
    using SOLRITRA.Core.HubsNode;
    using System.Windows.Ink;
    using SOLRITRA.Core.Extensions;
    using System.Linq.Expressions;
    using Microsoft.AspNet.SignalR.Transports;

    public partial class MeetingHub : Hub<IMeetingClient>, IMeetingHub
    {
        /// <summary>
        /// Relays one stroke to the meeting group. The timestamp is taken before validation so the
        /// broadcast carries the receive time. A non-null stroke is applied only if its drawing
        /// attributes pass the validator for the calling user. A null stroke skips the validator
        /// and goes straight to the action.
        /// </summary>
        public void OnShortPageDraw(string pageId, ShortStrokeData stroke)
        {
            var serverTimestamp = DateTimeOffset.Now;

            Console.WriteLine("OnShortPageDraw");
            Action<ShortStrokeData> action = (stroke) =>
            {
                // Unlike the other relays in this class, failures in the meeting update or the
                // send are logged here and not thrown back to the calling client.
                try
                {
                    var meeting = this.GetUserMeeting();

                    if (meeting != null)
                    {
                        meeting.ExecuteShortPageDraw(pageId, stroke);
                    }

                    // The broadcast is sent even when no meeting was found, so other clients can
                    // receive strokes the server did not record.
                    this.GetHubNodeConnection().Send(msg => Clients.Group(this.Context.User.MeetingGroupName()).OnShortPageDraw(pageId, stroke, this.Context.User, serverTimestamp));
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            };

            if (stroke != null)
            {
                if (DrawingAttributesValidator.DrawingAttributesIsValid(this.Context.User, stroke.DrawingAttributes))
                {
                    action(stroke);
                }
            }
            else
            {
                action(stroke);
            }
        }

        /// <summary>
        /// Only the meeting organizer can change the status; calls from anyone else are silently
        /// ignored.
        /// </summary>
        public void SetWebConferenceStatus(bool status)
        {
            this.Logger.Log("SetWebConferenceStatus");

            if (this.Context.User.IsMeetingOrganizer)
            {
                var serverTimestamp = DateTimeOffset.Now;
                var meeting = this.GetUserMeeting();

                if (meeting != null)
                {
                    meeting.WebConferenceStatus = status;
                    // Clears the flag on every status change, whether or not a broadcast follows.
                    meeting.WasWebStatusSet = false;

                    // The link doubles as a one-shot gate. A first call with a link set broadcasts
                    // and then nulls it. A repeat call finds the link null, so it updates the
                    // status without broadcasting.
                    if (!string.IsNullOrWhiteSpace(meeting.WebConferenceLink))
                    {
                        this.GetHubNodeConnection().Send(msg => Clients.Group(this.Context.User.MeetingGroupName()).OnSetWebConferenceStatus(status, this.Context.User, serverTimestamp));
                    }
                    meeting.WebConferenceLink = null;
                }
            }
        }

        /// <summary>
        /// Selects a page for the whole meeting. A blank pageId bypasses all checks and is applied
        /// and relayed as is.
        /// </summary>
        public void SelectPage(string pageId)
        {
            this.Logger.Log("SelectPage");

            var serverTimestamp = DateTimeOffset.Now;

            Action<string> action = (pageId) =>
            {
                var meeting = this.GetUserMeeting();

                if (meeting != null)
                {
                    meeting.ExecuteSelectPage(pageId);
                }

                this.GetHubNodeConnection().Send(msg => Clients.Group(this.Context.User.MeetingGroupName()).OnSelectPage(pageId, this.Context.User, serverTimestamp));
            };

            if (!string.IsNullOrWhiteSpace(pageId))
            {
                var meeting = this.GetUserMeeting();
                var canSelect = this.Context.User.IsMeetingOrganizer;
                var pageExists = false;

                // A non-organizer may select pages only while navigation is unlocked; organizers
                // keep canSelect true from the line above.
                if (meeting != null && !canSelect)
                {
                    canSelect = !meeting.LockNavigation;
                }

                // Without a meeting, pageExists stays false and the selection is dropped without
                // any reply to the caller.
                if (meeting != null && canSelect)
                {
                    pageExists = meeting.CheckPageExists(pageId);
                }

                if (pageExists)
                {
                    action(pageId);
                }
            }
            else
            {
                action(pageId);
            }
        }

        /// <summary>
        /// Copies one page onto another. Both ids must be non-blank; unlike SelectPage, there is no
        /// branch that relays blank ids.
        /// </summary>
        public void ClonePage(string fromPageId, string toPageId)
        {
            this.Logger.Log("ClonePage");

            var serverTimestamp = DateTimeOffset.Now;

            Action<string, string> action = (fromPageId, toPageId) =>
            {
                var meeting = this.GetUserMeeting();

                if (meeting != null)
                {
                    meeting.ExecuteClonePage(fromPageId, toPageId);
                }

                this.GetHubNodeConnection().Send(msg => Clients.Group(this.Context.User.MeetingGroupName()).OnClonePage(fromPageId, toPageId, this.Context.User, serverTimestamp));
            };

            if (!string.IsNullOrWhiteSpace(fromPageId) && !string.IsNullOrWhiteSpace(toPageId))
            {
                var meeting = this.GetUserMeeting();
                var canClone = this.Context.User.IsMeetingOrganizer;
                var cloneableToPage = false;
                var cloneableFromPage = false;
                var fromPageExists = false;

                // Same permission rule as page selection: organizer, or any user while
                // LockNavigation is false.
                if (meeting != null)
                {
                    if (!canClone)
                    {
                        canClone = !meeting.LockNavigation;
                    }

                    if (canClone)
                    {
                        // Both pages must be cloneable, but only the source is required to exist.
                        // The destination may be a page that is not there yet.
                        cloneableToPage = meeting.CheckPageIsCloneable(toPageId);
                        cloneableFromPage = meeting.CheckPageIsCloneable(fromPageId);
                        fromPageExists = meeting.CheckPageExists(fromPageId);
                    }
                }

                // All three flags start false, so a missing meeting or denied permission leaves
                // them false and nothing happens.
                if (cloneableToPage && cloneableFromPage && fromPageExists)
                {
                    action(fromPageId, toPageId);
                }
            }
        }

        /// <summary>
        /// Adds an element to a page. Permission uses the navigation lock, as in page selection. A
        /// blank pageId skips the checks and runs the action directly with elementInfo unchecked.
        /// </summary>
        public void AddElementToPage(string pageId, ElementInfo elementInfo)
        {
            this.Logger.Log("AddElementToPage");

            var serverTimestamp = DateTimeOffset.Now;

            Action<string, ElementInfo> action = (pageId, elementInfo) =>
            {
                var meeting = this.GetUserMeeting();

                if (meeting != null)
                {
                    meeting.ExecuteAddElement(pageId, elementInfo);
                }

                this.GetHubNodeConnection().Send(msg => Clients.Group(this.Context.User.MeetingGroupName()).OnAddElementToPage(pageId, elementInfo, this.Context.User, serverTimestamp));
            };

            if (!string.IsNullOrWhiteSpace(pageId))
            {
                var meeting = this.GetUserMeeting();
                var canAdd = this.Context.User.IsMeetingOrganizer;
                var pageExists = false;

                if (meeting != null)
                {
                    if (!canAdd)
                    {
                        canAdd = !meeting.LockNavigation;
                    }

                    if (canAdd)
                    {
                        // The page must exist before the element is applied and relayed; otherwise
                        // the call is dropped.
                        pageExists = meeting.CheckPageExists(pageId);
                    }
                }

                if (pageExists)
                {
                    action(pageId, elementInfo);
                }
            }
            else
            {
                action(pageId, elementInfo);
            }
        }

        /// <summary>
        /// Attaches a document file to a page. This is the only relay here that awaits SendAsync,
        /// so the returned task completes after the broadcast is handed off. fileId is captured by
        /// the local function instead of being passed to it.
        /// </summary>
        public async Task SetDocumentPage(string pageId, string documentId, Guid fileId)
        {
            this.Logger.Log("SetDocumentFile");

            var serverTimestamp = DateTimeOffset.Now;

            Func<string, string, Task> func = async (pageId, documentId) =>
            {
                var meeting = this.GetUserMeeting();

                if (meeting != null)
                {
                    meeting.ExecuteSetDocument(pageId, documentId, fileId);
                }

                await this.GetHubNodeConnection().SendAsync(msg => Clients.Group(this.Context.User.MeetingGroupName()).OnSetDocumentFile(pageId, documentId, fileId, this.Context.User, serverTimestamp));
            };

            // Both pageId and documentId must be non-blank; otherwise nothing is applied or sent.
            if (!string.IsNullOrWhiteSpace(pageId) && !string.IsNullOrWhiteSpace(documentId))
            {
                var meeting = this.GetUserMeeting();
                var canSelect = this.Context.User.IsMeetingOrganizer;
                bool checkPage = false;

                if (meeting != null)
                {
                    if (!canSelect)
                    {
                        canSelect = !meeting.LockNavigation;
                    }

                    if (canSelect)
                    {
                        checkPage = meeting.CheckPageExists(pageId);
                    }
                }

                if (checkPage)
                {
                    await func(pageId, documentId);
                }
            }
        }

        /// <summary>
        /// Always throws after logging, letting the exception travel through the hub pipeline to
        /// the calling client.
        /// </summary>
        public void TestBreakdown()
        {
            this.Logger.Log("TestBreakdown fired, intentionally throwing error on server");

            throw new InvalidOperationException("Test breakdown");
        }

        /// <summary>
        /// Tells every client in the caller's meeting group to disconnect, relayed through the hub
        /// node connection.
        /// </summary>
        public void TestCrossSession(string accessToken)
        {
            this.Logger.Log("TestCrossSession");
            this.GetHubNodeConnection().Send(msg => Clients.Group(this.Context.User.MeetingGroupName()).Disconnect());
        }

        /// <summary>
        /// Logs the configured hub connection URL, then lets only the organizer pass meetingId on
        /// to DisconnectAllUsersFromMeeting.
        /// </summary>
        public void TestCrossSessionAll(Guid meetingId)
        {
            this.Logger.LogFormatted($"TestCrossSessionAll at {SOLRITRASettings.HubConnectionUrl}");

            if (!this.Context.User.IsMeetingOrganizer)
            {
                return;
            }

            DisconnectAllUsersFromMeeting(meetingId);
        }

        /// <summary>
        /// Records or withdraws the calling user's answer to one poll item, then relays it. The
        /// user's list keeps at most one entry per PollItemId because any match is removed before
        /// the new one is added.
        /// </summary>
        public void SetPollItemResponse(UserPollItemResponse pollItemResponse)
        {
            var serverTimestamp = DateTimeOffset.Now;

            Action<UserPollItemResponse> action = (pollItemResponse) =>
            {
                var meeting = this.GetUserMeeting();
                // Only the first stored answer for this PollItemId is found and removed.
                var response = this.Context.User.PollItemResponses.Where(p => p.PollItemId == pollItemResponse.PollItemId).FirstOrDefault();

                if (response != null)
                {
                    // existing response, remove or update
                    this.Context.User.PollItemResponses.Remove(response);

                    // A blank Response is a withdrawal. For example, if item 5 was answered "A",
                    // sending item 5 with "" removes the answer, adds nothing, and still notifies
                    // the meeting so it can update its tally.
                    if (!string.IsNullOrWhiteSpace(pollItemResponse.Response))
                    {
                        this.Context.User.PollItemResponses.Add(pollItemResponse);
                    }

                    if (meeting != null)
                    {
                        meeting.ExecutePollItemResponse(pollItemResponse);
                    }
                }
                else
                {
                    // new response to save
                    if (!string.IsNullOrWhiteSpace(pollItemResponse.Response))
                    {
                        this.Context.User.PollItemResponses.Add(pollItemResponse);

                        if (meeting != null)
                        {
                            meeting.ExecutePollItemResponse(pollItemResponse);
                        }
                    }
                }

                // Relayed in every branch once the guards below have passed, including
                // withdrawals.
                this.GetHubNodeConnection().Send(msg => Clients.Group(this.Context.User.MeetingGroupName()).OnSetPollItemResponse(pollItemResponse, this.Context.User, serverTimestamp));
            };

            if (pollItemResponse != null)
            {
                // Ids of zero or less are rejected, as is any id the meeting does not know; a
                // missing meeting also rejects the answer.
                if (pollItemResponse.PollItemId > 0)
                {
                    var meeting = this.GetUserMeeting();
                    var checkPollItemExists = false;

                    if (meeting != null)
                    {
                        checkPollItemExists = meeting.CheckPollItemExists(pollItemResponse.PollItemId);
                    }
                    
                    if (checkPollItemExists)
                    {
                        action(pollItemResponse);
                    }
                }
            }
        }

        /// <summary>
        /// Converts a generic response into a poll answer, mapping QuestionId to PollItemId.
        /// Responses of any other type, and null, are ignored.
        /// </summary>
        public void Respond(ResponseModel response)
        {
            if (response != null)
            {
                if (response.Type == ResponseType.Poll)
                {
                    this.SetPollItemResponse(new UserPollItemResponse {
                        PollItemId = response.QuestionId,
                        Response = response.Response
                    });
                }
            }
        }

        #region Events

        /// <summary>
        /// Adds nothing to the base connect handling; reconnect and disconnect below only add a log
        /// line.
        /// </summary>
        public override Task OnConnected()
        {
            return base.OnConnected();
        }

        public override Task OnReconnected()
        {
            this.Logger.Log("OnReconnected");
            return base.OnReconnected();
        }

        public override Task OnDisconnected(bool stopCalled)
        {
            this.Logger.Log("OnDisconnected");
            return base.OnDisconnected(stopCalled);
        }
        #endregion

        #region Meeting tracking logic for joined users

        /// <summary>
        /// Sweep run on a schedule; the object state parameter fits a timer callback. The shared
        /// running flag makes a sweep return at once while another is still in progress.
        /// </summary>
        class ConnectionTracker
        {
            /// <summary>
            /// Set at the start of a sweep and reset in the finally block, so a failed sweep never
            /// blocks later ones.
            /// </summary>
            public bool running = false;

            internal async void TrackConnections(object state)
            {
                if (running)
                {
                    return;
                }

                running = true;

                var serverTimestamp = DateTimeOffset.Now;
                IEnumerable<ITrackingConnection> connections = null;
                List<string> activeConnectionIds = null;

                try
                {
                    // A null heartbeat is treated like having no connections, which stops the
                    // timer and wipes all meeting data.
                    connections = MeetingHub.transportHeartbeat?.GetConnections();

                    if (connections != null && connections.Any())
                    {
                        activeConnectionIds = new List<string>();

                        // For example, with three connections of which one is dead, the dead one
                        // is disconnected and the two live ids are passed on for tracking. If all
                        // are dead, no update is made and meeting data is kept, because that only
                        // happens when the list is empty.
                        foreach (var connectionInfo in connections)
                        {
                            if (connectionInfo.IsAlive)
                            {
                                activeConnectionIds.Add(connectionInfo.ConnectionId);
                            }
                            else
                            {
                                await connectionInfo.Disconnect();
                            }
                        }

                        if (activeConnectionIds.Any())
                        {
                            await MeetingHub.TrackUpdateConnectionAsync(activeConnectionIds);
                        }
                    }
                    else
                    {
                        // Stops the timer before removing data, so no further sweeps run against
                        // an emptied state.
                        MeetingHub.EnsureStopAliveTimer();
                        MeetingHub.RemoveAllMeetingData();
                    }
                }
                catch (Exception ex)
                {
                    // The nested class cannot reach the hub's Logger, so it resolves one from the
                    // service locator. If none is registered, the error is dropped.
                    ISiteLogger logger = SOLRITRA.Core.Common.ServiceLocator.Default.Resolve<ISiteLogger>();

                    if (logger != null)
                    {
                        logger.Error(ex);
                    }
                }
                finally
                {
                    running = false;

                    // Measures the whole sweep, including any disconnect awaits and the tracking
                    // update.
                    var elapsed = (DateTimeOffset.Now - serverTimestamp).TotalSeconds;

                    // Sweeps of two seconds or more are reported as fire-and-forget telemetry with
                    // connection counts. Counting connections enumerates the heartbeat's sequence
                    // again.
                    if (elapsed >= 2)
                    {
                        MeetingHub.AddTelemetryDataAsync(TelemetryKeys.LongTrackingTaskElapsed, new List<KeyValuePair<string, object>>
                        {
                            new KeyValuePair<string, object>("Elapsed", elapsed),
                            new KeyValuePair<string, object>("TotalConnections", connections?.Count() ?? 0),
                            new KeyValuePair<string, object>("ActiveConnections", activeConnectionIds?.Count ?? 0)

                        }).Forget();
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Every relay in this class sends through the connection returned by HubNodeManager, which
        /// delivers the group calls.
        /// </summary>
        IHubNodeConnection GetHubNodeConnection()
        {
            return HubNodeManager.GetHubNodeConnection();
        }
    }
}
