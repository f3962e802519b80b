using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using DravoVo.Utils;
using SolritraCalendarServer;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The meeting-room calendar's SOLRITRA service (SolritraEnterpriseCalendarService, which
    /// ApplicationManager registers for CalendarControl and uses for the account check) against the
    /// calendar-server stand-in.
    /// </summary>
    public class DravoVoCalendarTests : IDisposable
    {
        private const string User = "room-1@example.org";
        private const string Password = "s3cret";
        private readonly string url;
        private readonly CalendarServer server;

        public DravoVoCalendarTests()
        {
            var port = MonoProcess.FreePort();
            url = $"http://127.0.0.1:{port}/";
            server = new CalendarServer(port, User, Password, null, "BingSearch");
        }

        public void Dispose() => server.Dispose();

        [Fact]
        public async Task TheAccountGetsItsToken()
        {
            var token = await new SolritraEnterpriseCalendarService(url, User, Password).GetTokenAsync();

            Assert.False(string.IsNullOrEmpty(token.AccessToken));
            Assert.Equal("Enterprise", token.Subscription);
            Assert.True(token.ExpireUtc > DateTime.UtcNow);
            // The web search shows only with this add-on (ApplicationManager.CalendarAccounts's BingSearchEnabled).
            Assert.Contains("BingSearch", token.Addons);
        }

        [Fact]
        public async Task AWrongPasswordIsRefusedWithTheServersMessage()
        {
            var service = new SolritraEnterpriseCalendarService(url, User, "wrong");

            var error = await Assert.ThrowsAsync<Exception>(() => service.GetMeetingListAsync());
            Assert.Equal("The user name or password is incorrect.", error.Message);
        }

        [Fact]
        public async Task ThePlannedMeetingsPostedAreListedForToday()
        {
            var service = new SolritraEnterpriseCalendarService(url, User, Password);
            Assert.Empty(await service.GetMeetingListAsync());

            // Posted as PlannedMeetingService.CreateShareAsync (the share window's) posts them.
            var token = await service.GetTokenAsync();
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
                foreach (var subject in new[] { "Design review", "Weekly" })
                {
                    var body = "{\"SourceId\":\"" + Guid.NewGuid() + "\",\"Subject\":\"" + subject + "\",\"UseUniquePin\":false}";
                    var response = await client.PostAsync(url + "api/Service/AddPlannedMeeting", new StringContent(body, Encoding.UTF8, "application/json"));
                    response.EnsureSuccessStatusCode();
                }
            }

            var meetings = await service.GetMeetingListAsync();

            Assert.Equal(new[] { "Design review", "Weekly" }, meetings.Select(m => m.Subject).OrderBy(s => s));
            Assert.All(meetings, m =>
            {
                Assert.NotEqual(Guid.Empty, m.Id);
                Assert.Matches(@"^\d{3}-\d{3}-\d{3}$", m.ShortId);
                Assert.Equal(DateTime.Today, m.Scheduled.Start.LocalDateTime.Date);
                Assert.True(m.IsRunning);
                // The share window copies and mails this link.
                Assert.StartsWith(url, m.SharedLink);
            });
        }
    }
}
