/*
 * Fetches today's planned meetings from a server. GetMeetingListAsync first calls GetTokenAsync,
 * which posts the stored user name and password as a password grant to obtain a bearer token. It
 * then sends an authenticated GET and deserializes the JSON list. Each call makes its own
 * HttpClient and requests a new token, so nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DravoVo.Utils
{
    public class SolritraEnterpriseCalendarService : ICalendarService
    {
        private readonly string _userPassword;
        private readonly string _userName;
        private readonly string _serverUrl;

        public string UserPassword
        {
            get { return _userPassword; }
        }

        public string UserName
        {
            get { return _userName; }
        }

        public string ServerUrl
        {
            get { return _serverUrl; }
        }

        public SolritraEnterpriseCalendarService(String serverUrl, String userName, String userPassword)
        {
            _serverUrl = serverUrl;
            _userName = userName;
            _userPassword = userPassword;
        }

        public async Task<IList<PlannedMeeting>> GetMeetingListAsync(CancellationToken cancel = default(CancellationToken))
        {
            // A token failure throws here, before any meeting request is sent.
            var token = await GetTokenAsync(cancel);
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);

                var query = string.Format("/api/Service/GetTodayPlannedMeetings");

                var response = await client.GetAsync(_serverUrl.TrimEnd('/') + query, cancel);
                // A non-success status throws HttpRequestException instead of returning an empty
                // list.
                response.EnsureSuccessStatusCode();

                return await response.Content.ReadAsAsync<IList<PlannedMeeting>>(cancel);
            }
        }

        public async Task<TokenResponse> GetTokenAsync(CancellationToken cancel = default(CancellationToken))
        {

            using (var client = new HttpClient())
            {
                // Only the token request gets this 10-second limit; the meeting request keeps
                // HttpClient's default timeout.
                client.Timeout = TimeSpan.FromSeconds(10);
                var data = new FormUrlEncodedContent(new[]
                {
                            new KeyValuePair<string, string>("grant_type", "password"),
                            new KeyValuePair<string, string>("username", _userName),
                            new KeyValuePair<string, string>("password", _userPassword)
                        });

                var response = await client.PostAsync(_serverUrl.TrimEnd('/') + "/token", data, cancel);

                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsAsync<TokenResponse>(cancel);
                }
                else
                {
                    string error;
                    try
                    {
                        // If the body is not JSON, or lacks error_description, SelectToken returns
                        // null and ToString throws. The catch then substitutes the fallback text.
                        error = JObject.Parse(await response.Content.ReadAsStringAsync()).SelectToken("error_description").ToString();
                    }
                    catch
                    {
                        error = "Internal Server Error";
                    }

                    // The server's message, or the fallback, is raised as a plain Exception.
                    throw new Exception(error);
                }
            }
        }
    }
}
