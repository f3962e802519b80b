using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

using DravoVo.Utils;
using MeetingTokenDelegatingHandler = SOLRITRA.Core.Http.MeetingTokenDelegatingHandler;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for CalendarControl.xaml
    /// </summary>
    public partial class CalendarControl : UserControl
    {
        private async Task<int> GetMeetingDocumentCountAsync(
            PlannedMeeting meeting,
            CancellationToken cancel)
        {
            // Fails fast if cancellation came before any network work.
            cancel.ThrowIfCancellationRequested();

            #region Validate Parameters

            // With no server there is nothing to ask, so the count is 0 and no request is made.
            if (string.IsNullOrEmpty(meeting.ServerUrl))
                return 0;

            #endregion

            // Every status other than 200 throws, so when the second block runs, token has come
            // from the auth response.
            MeetingToken token = null;
            int count = 0;

            using (var delegatingHandler = new MeetingAuthDelegatingHandler())
            using (var client = HttpClientFactory.Create(delegatingHandler))
            {
                // A new Guid on each call means every count request signs in as a separate
                // "Service" user.
                var data = new
                {
                    code = meeting.ShortId,
                    pin = meeting.ClientPin,
                    userName = "Service",
                    userId = Guid.NewGuid().ToString()
                };

                var response = await client.PostAsJsonAsync(
                    $"{meeting.ServerUrl.TrimEnd('/')}/api/auth", data, cancel);

                // If we receive a proper response containing the internal token, use it for backing requests
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    token = await response.Content.ReadAsAsync<MeetingToken>();
                }
                // The server refused the credentials, report the error it sent back
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    var msg = await response.Content.ReadAsStringAsync();

                    // An Unauthorized body is read as an object with ErrorCode and Message, and
                    // those two fields are joined into the thrown message.
                    var result = Newtonsoft.Json.JsonConvert.DeserializeAnonymousType(msg, new { ErrorCode = "", Message = "" });

                    throw new Exception(result.ErrorCode + " - " + result.Message);
                }
                // The actual result was something bad that we didn't account for
                else
                {
                    throw new Exception(response.StatusCode.ToString() + " - " + response.ReasonPhrase);
                }
            }

            // Use the MeetingToken to get the number of Session Documents
            using (var meetingDelegateHandler = new MeetingTokenDelegatingHandler(token.Token))
            using (var meetingClient = HttpClientFactory.Create(meetingDelegateHandler))
            {
                var response = await meetingClient.GetAsync(
                    $"{meeting.ServerUrl.TrimEnd('/')}/api/Meeting/GetDocumentsCount", cancel);
                // Any non-success status throws here instead of parsing the body as a count.
                response.EnsureSuccessStatusCode();

                count = await response.Content.ReadAsAsync<int>();
            }

            return count;
        }

        private bool IsMeetingStarted(PlannedMeeting meeting, DateTimeOffset midnight)
        {
            // A meeting that starts between now and midnight is always included
            if (meeting.Scheduled.Start >= DateTimeOffset.Now && meeting.Scheduled.Start <= midnight)
            {
                return true;
            }

            // Reached for meetings that started before now or start after midnight.
            var end = meeting.Scheduled.End;

            // Without an end time we can't say the meeting is over
            if (!end.HasValue)
            {
                // This also keeps a meeting that starts after midnight if it has no end.
                return true;
            }

            // Check if the meeting has already ended
            if (!(end.Value >= DateTimeOffset.Now))
            {
                // An end exactly equal to now still counts as running.
                return false;
            }

            // The meeting is still running, include it if it ends before midnight
            return end.Value <= midnight;
        }
    }
}
