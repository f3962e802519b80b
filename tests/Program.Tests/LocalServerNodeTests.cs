using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using static Program.Tests.LocalServerTests;

namespace Program.Tests
{
    /// <summary>LocalServer as a node of another LocalServer, and its auto-discovery (README).</summary>
    [Collection("LocalServer")]
    public class LocalServerNodeTests
    {
        [Fact]
        public async Task ANodeTakesTheUpstreamMeetingIdAndPinsFromItsUrl()
        {
            using (var upstream = new LocalServerProcess("-ClientPin 4321 -ModeratorPin 87654321 -MeetingShortId 123-456-789"))
            using (var node = new LocalServerProcess($"-ClientPin 1111 -HubNodeUrl http://127.0.0.1:{upstream.Port}/?MeetingId=123-456-789&ModeratorPin=87654321&ClientPin=4321"))
            {
                Assert.Equal("123-456-789", node.Printed("MEETING ID"));
                Assert.Equal("4321", node.Printed("CLIENT PIN"));
                Assert.Equal("87654321", node.Printed("MODERATOR PIN"));
                Assert.Contains("Moderator", (await node.AuthAsync("123-456-789", "87654321")).User.Roles);
            }
        }

        [Fact]
        public void ANodeUrlWithoutAllThreeValuesStopsAfterEnter()
        {
            var port = MonoProcess.FreePort();
            var output = MonoProcess.Run("LocalServer.exe", $"-Port {port} -HubNodeUrl http://127.0.0.1:{port}/?MeetingId=123-456-789&ModeratorPin=87654321");

            Assert.Contains("MeetingId or Pin is missing", output);
            Assert.DoesNotContain("Server starting", output);
        }

        /// <summary>The login HubNodeClient makes at its upstream: signed, a HUB_ nickname and the moderator PIN.</summary>
        [Fact]
        public async Task TheNodesLoginGetsTheHubRoleAndNoOtherServerUrl()
        {
            using (var upstream = new LocalServerProcess("-ClientPin 4321 -ModeratorPin 87654321 -MeetingShortId 123-456-789"))
            {
                var node = await upstream.AuthAsync("123-456-789", "87654321", "HUB_node");
                Assert.Equal(new[] { "Hub", "Moderator" }, node.User.Roles);
                // No other meeting server: the node goes on at the URL it logged in at.
                Assert.True(string.IsNullOrEmpty(node.MeetingServerUrl));

                Assert.Empty((await upstream.AuthAsync("123-456-789", "4321", "HUB_node")).User.Roles);
            }
        }

        /// <summary>Port 8036 is fixed by AutoDiscoveryServer; this is the only test that has it bound.</summary>
        [Fact]
        public void AutoDiscoveryAnswersGetServiceUrlWithThisMachinesAddressAndNothingElse()
        {
            using (var server = new LocalServerProcess("-AutoDiscover true"))
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                udp.Client.ReceiveTimeout = 2000;
                var from = new IPEndPoint(IPAddress.Any, 0);
                string answer = null;
                // The responder binds in the background after the start: ask again until it answers.
                for (var tries = 0; answer == null && tries < 5; tries++)
                {
                    udp.Send(Encoding.ASCII.GetBytes("Hello"), 5, "127.0.0.1", 8036);
                    udp.Send(Encoding.ASCII.GetBytes("GetServiceUrl"), 13, "127.0.0.1", 8036);
                    try { answer = Encoding.ASCII.GetString(udp.Receive(ref from)); } catch (SocketException) { }
                }

                // LocalServer.exe.config's LocalIpLookupAddress is 127.0.0.1: the route to it leaves from 127.0.0.1.
                Assert.Equal("127.0.0.1", answer);
                // "Hello" got no answer of its own.
                Assert.Throws<SocketException>(() => udp.Receive(ref from));
            }
        }
    }
}
