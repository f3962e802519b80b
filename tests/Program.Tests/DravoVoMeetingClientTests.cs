using System;
using System.Net.Http;
using System.Threading.Tasks;
using DravoVo;
using DravoVo.Utils;
using Xunit;

namespace Program.Tests
{
    /// <summary>001's meeting client against 003's LocalServer.</summary>
    [Collection("LocalServer")]
    public class DravoVoMeetingClientTests
    {
        [Fact]
        public async Task TheClientSignsInAtTheServerWithItsOwnSigningHandler()
        {
            using (var server = new LocalServerTests.LocalServerProcess("-ClientPin 4321 -ModeratorPin 87654321 -MeetingShortId 123-456-789"))
            using (var client = HttpClientFactory.Create(new MeetingAuthDelegatingHandler()))
            {
                // The body ClientMeetingManager.JoinMeeting posts.
                var response = await client.PostAsJsonAsync(new Uri(server.Client.BaseAddress, "api/auth"), new
                {
                    MeetingId = "123-456-789",
                    MeetingPin = "87654321",
                    Nickname = "Board",
                    UniqueId = "device-001",
                    Pin = "",
                    AppPlatform = "Windows",
                    AppVersion = "3.3.7578.26221",
                    ApiVersion = "3.3.7578.26221"
                });

                Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
                var token = await response.Content.ReadAsAsync<MeetingToken>();
                Assert.True(token.User.IsModerator);
                Assert.Equal("device-001", token.User.UserUniqueId);
                Assert.False(string.IsNullOrEmpty(token.Token));
            }
        }
    }
}
