/*
 * Fetches the current meeting and its user list from the meeting server over HTTP, taking both the
 * server URL and the authorization token from the stored meetingToken. Each method returns null
 * when no token is held, when the server answers 401, or when any exception is thrown; otherwise
 * it reads a tuple body and returns only its first item.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using NLog;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Http;

namespace SOLRITRA.Core.HubsNode
{
    public partial class HubNodeClient : IHubNodeClient, IDisposable
    {
        public async Task<ServerMeeting> GetMeetingAsync()
        {
            try
            {
                if (meetingToken == null) return null;

                // The handler and client are created for each call and disposed when the using
                // blocks end.
                using (var meetingTokenHandler = new MeetingTokenDelegatingHandler(meetingToken.Token))
                using (var client = HttpClientFactory.Create(meetingTokenHandler))
                {
                    // TrimEnd stops a base URL ending in "/" from producing a double slash before
                    // "api/Meeting/GetMeeting"; liveToken lets the request be cancelled.
                    HttpResponseMessage response =
                        await client.GetAsync(meetingToken.MeetingServerUrl.TrimEnd('/') + "/api/Meeting/GetMeeting", liveToken);
                    // A 401 means "no meeting" rather than an error; other failure codes throw on
                    // the next line and reach the catch, which also returns null.
                    if (response.StatusCode == HttpStatusCode.Unauthorized) return null;

                    response.EnsureSuccessStatusCode();

                    Tuple<ServerMeeting, DateTimeOffset> responseAsObject = await response.Content.ReadAsAsync<Tuple<ServerMeeting, DateTimeOffset>>();
                    return responseAsObject.Item1;
                }
            }
            catch
            {
                return null;
            }
        }

        public async Task<List<MeetingUserInfo>> GetMeetingUsersAsync()
        {
            try
            {
                if (meetingToken == null)
                    return null;

                using (var meetingTokenHandler = new MeetingTokenDelegatingHandler(meetingToken.Token))
                using (var client = HttpClientFactory.Create(meetingTokenHandler))
                {
                    // get response
                    HttpResponseMessage response =
                        await client.GetAsync($"{meetingToken.MeetingServerUrl.TrimEnd('/')}/api/Meeting/GetUsers", liveToken);
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                        return null;

                    // raise error on failure
                    response.EnsureSuccessStatusCode();

                    // The body has the same tuple shape as in GetMeetingAsync, and the
                    // DateTimeOffset half is discarded here as well.
                    var resultDictionaryAsObject = await response.Content.ReadAsAsync<Tuple<List<MeetingUserInfo>, DateTimeOffset>>();

                    return resultDictionaryAsObject.Item1;
                }
            }
            catch
            {
                return null;
            }
        }

    }
}
