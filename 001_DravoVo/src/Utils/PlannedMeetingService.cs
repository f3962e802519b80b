/*
 * Calls the calendar server with a bearer token. GetAuthorizationTokenAsync caches one token in a
 * static field and reuses it while more than a minute remains. CreateShareAsync gets that token,
 * posts a new planned meeting as JSON and returns the meeting from the reply. The server URL and
 * credentials come from ApplicationManager.Default.
 */
namespace DravoVo.Utils
{
    using System;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public enum MeetingProvider
    {
        DefaultMeeting,
        Webex,
        Meet,
        GoToMeeting,
        ConX,
        JoinMe,
        LifeSize,
        Teams,
        SmartShell,
        Skype,
        Zoom,
        Others
    }

    /// <summary>
    /// The SOLRITRA calendar server's meeting calls (SOLRITRACalendarServerUrl), signed with the calendar user's token.
    /// </summary>
    public static class PlannedMeetingService
    {
        /// <summary>
        /// Shared by all callers: null until the first fetch, then replaced by each refresh.
        /// </summary>
        static TokenResponse lastTokenResponse;

        /// <summary>
        /// The calendar user's token: the cached one while more than 60 seconds remain before ExpireUtc, else a new one.
        /// </summary>
        public static async Task<TokenResponse> GetAuthorizationTokenAsync(CancellationToken cancel)
        {
            // Example: with ExpireUtc at 12:00:00 and now at 11:59:30, 30 seconds remain, which is
            // not more than 60, so a new token is fetched. At 11:58:00, 120 seconds remain and the
            // cached token is returned.
            if (lastTokenResponse != null && (lastTokenResponse.ExpireUtc - DateTime.UtcNow).TotalSeconds > 60.0)
            {
                return lastTokenResponse;
            }
            // A new service object is built for each refresh from the current server URL, user and
            // password.
            SolritraEnterpriseCalendarService solritraEnterpriseCalendarService = new SolritraEnterpriseCalendarService(ApplicationManager.Default.SOLRITRACalendarServerUrl, ApplicationManager.Default.SOLRITRACalendarUser, ApplicationManager.Default.SOLRITRACalendarUserPassword);
            lastTokenResponse = await solritraEnterpriseCalendarService.GetTokenAsync(cancel);
            return lastTokenResponse;
        }

        public static async Task<PlannedMeeting> CreateShareAsync(bool useUniquePin, string sourceId, string subject, CancellationToken cancel)
        {
            TokenResponse token = await GetAuthorizationTokenAsync(cancel);
            // A null or empty source id is replaced by a fresh GUID string, so every request
            // carries one.
            if (string.IsNullOrEmpty(sourceId))
            {
                sourceId = Guid.NewGuid().ToString();
            }
            PlannedMeeting result;
            // The client is disposed when this block ends, after the response body has been read.
            using (HttpClient client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
                StringContent content = new StringContent(JsonConvert.SerializeObject(new
                {
                    SourceId = sourceId,
                    Subject = subject,
                    UseUniquePin = useUniquePin
                }), Encoding.UTF8, "application/json");
                // TrimEnd removes trailing slashes, so a base URL ending in '/' does not produce a
                // double slash before api.
                HttpResponseMessage response = await client.PostAsync(ApplicationManager.Default.SOLRITRACalendarServerUrl.TrimEnd('/') + "/api/Service/AddPlannedMeeting", content, cancel);
                if (!response.IsSuccessStatusCode)
                {
                    string errorMessage = null;
                    // Any failure while reading or parsing the error body is swallowed, so the
                    // fallback below still runs.
                    try
                    {
                        string responseText = await response.Content.ReadAsStringAsync();
                        errorMessage = JObject.Parse(responseText).SelectToken("Message")?.ToString();
                    }
                    catch
                    {
                    }
                    // A server Message becomes the exception text; otherwise
                    // EnsureSuccessStatusCode throws its generic HTTP error.
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        throw new Exception(errorMessage);
                    }
                }
                response.EnsureSuccessStatusCode();
                // The reply is read as a pair; only the meeting is returned, and the bool is
                // discarded.
                Tuple<PlannedMeeting, bool> tuple = await response.Content.ReadAsAsync<Tuple<PlannedMeeting, bool>>(cancel);
                result = tuple.Item1;
            }
            return result;
        }
    }
}
