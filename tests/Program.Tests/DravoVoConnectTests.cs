using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DravoVo.Utils;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The meeting dialog's search for a meeting server on the subnet (ConnectToMeetingWindow's FindButton_Click through
    /// NetworkUtils.FindHub), against a LocalServer started here.
    /// </summary>
    [Collection("LocalServer")]
    public class DravoVoConnectTests
    {
        [Fact]
        public async Task TheSearchFindsALocalServerOnTheSubnet()
        {
            using (var server = new LocalServerTests.LocalServerProcess())
            {
                // The dialog searches its own subnet from host 0; here the subnet is this machine's loopback.
                var index = NetworkUtils.FindHub("127.0.0.", 0, server.Port, null, CancellationToken.None);

                Assert.InRange(index, 0, 255);
                using (var client = new HttpClient())
                {
                    var response = await client.GetAsync($"http://127.0.0.{index}:{server.Port}/api/GetServerInfo");
                    Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
                }
            }
        }

        [Fact]
        public void TheSearchEndsWithoutAHubWhenNoneAnswersOrItIsCancelled()
        {
            var port = MonoProcess.FreePort();
            var percents = 0;

            Assert.Equal(-1, NetworkUtils.FindHub("127.0.0.", 250, port, perc => percents++, CancellationToken.None));
            Assert.Equal(3, percents); // hosts 250 to 255 report 98, 99 and 100 %

            using (var cancelled = new CancellationTokenSource())
            {
                cancelled.Cancel();
                Assert.Equal(-1, NetworkUtils.FindHub("127.0.0.", 0, port, perc => percents++, cancelled.Token));
            }
            Assert.Equal(3, percents);
        }
    }
}
