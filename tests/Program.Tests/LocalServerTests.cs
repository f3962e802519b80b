using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Http;
using Microsoft.AspNet.SignalR.Client.Transports;
using Newtonsoft.Json.Linq;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Http;
using Xunit;

namespace Program.Tests
{
    /// <summary>Each test starts its own server; all of them share the storage folder, which a start wipes.</summary>
    [Collection("LocalServer")]
    public class LocalServerTests
    {
        [Fact]
        public async Task FlagsSetThePrintedMeetingAndItsServerInfo()
        {
            var id = Guid.NewGuid();
            using (var server = new LocalServerProcess($"-ClientPin 4321 -ModeratorPin 87654321 -MeetingShortId 123-456-789 -MeetingId {id}"))
            {
                Assert.Contains($"Server 3.3.7566.19724 started at port {server.Port}", server.Output);
                Assert.Equal(id.ToString(), server.Printed("ID"));
                Assert.Equal("123-456-789", server.Printed("MEETING ID"));
                Assert.Equal("4321", server.Printed("CLIENT PIN"));
                Assert.Equal("87654321", server.Printed("MODERATOR PIN"));

                var info = await server.GetJsonAsync("api/GetServerInfo");
                Assert.Equal(id, (Guid)info["MeetingId"]);
                Assert.Equal("123-456-789", (string)info["MeetingShortId"]);
            }
        }

        [Fact]
        public async Task ConsoleCommandsListChangeThePinAndStopTheServer()
        {
            using (var server = new LocalServerProcess("-MeetingShortId 123-456-789"))
            {
                server.Send("?");
                server.WaitForLine("EXIT -> Closes all connections and stops the program");
                server.Send("CLIENTPIN 1234");
                server.WaitForLine("CLIENT PIN changed to: 1234");
                Assert.Empty((await server.AuthAsync("123-456-789", "1234")).User.Roles);
                server.Send("DISCONNECTALL");
                server.Send("EXIT");
                Assert.True(server.Process.WaitForExit(20000));
            }
        }

        [Fact]
        public async Task ResetServerGivesANewMeetingAndWipesTheOldData()
        {
            using (var server = new LocalServerProcess("-UseAlphanumericPin true"))
            {
                var oldId = server.Printed("ID");
                var oldFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SolritraServer", oldId)).FullName;
                Assert.True((bool)(await server.GetJsonAsync("api/GetServerInfo"))["HasMeeting"]);

                var info = await server.GetJsonAsync("api/ResetServer?meetingShortId=999-888-777");

                Assert.NotEqual(oldId, (string)info["MeetingId"]);
                Assert.Equal("999-888-777", (string)info["MeetingShortId"]);
                server.WaitForLine("ID: " + (string)info["MeetingId"]);
                // The new PINs are drawn from the alphanumeric set that -UseAlphanumericPin asks for.
                Assert.Matches("^MODERATOR PIN: [A-Z2-9]{10}$", server.WaitForLine("MODERATOR PIN:"));
                Assert.False(Directory.Exists(oldFolder));
            }
        }

        [Fact]
        public async Task AuthGivesTokensForTheModeratorAndTheClientPin()
        {
            using (var server = new LocalServerProcess("-ClientPin 4321 -ModeratorPin 87654321 -MeetingShortId 123-456-789"))
            {
                var moderator = await server.AuthAsync("123-456-789", "87654321");
                Assert.Contains("Moderator", moderator.User.Roles);
                Assert.False(string.IsNullOrEmpty(moderator.Token));

                // The meeting may be named by its id too.
                var client = await server.AuthAsync(server.Printed("ID"), "4321");
                Assert.Empty(client.User.Roles);
            }
        }

        [Fact]
        public async Task AuthRefusesAWrongPinAWrongMeetingAndAnOldApi()
        {
            using (var server = new LocalServerProcess("-ClientPin 4321 -MeetingShortId 123-456-789"))
            {
                Assert.Equal("A10", await server.AuthErrorAsync("123-456-789", "0000"));
                Assert.Equal("A09", await server.AuthErrorAsync("999-999-999", "4321"));
                Assert.Equal("A38", await server.AuthErrorAsync("123-456-789", "4321", apiVersion: "3.1"));
            }
        }

        [Fact]
        public async Task PowerRoutesAnswerTheModeratorTokenAndRefuseNone()
        {
            using (var server = new LocalServerProcess("-ClientPin 4321 -ModeratorPin 87654321 -MeetingShortId 123-456-789"))
            {
                var token = (await server.AuthAsync("123-456-789", "87654321")).Token;
                server.Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                Assert.Equal("4321", await (await server.Client.GetAsync("api/PowerAuth/GetClientPin")).Content.ReadAsAsync<string>());
                // InitializeMeeting passes the token filter; the meeting it creates needs WPF, which Mono lacks (README).
                Assert.NotEqual(HttpStatusCode.Unauthorized, (await server.Client.GetAsync("api/PowerMeeting/InitializeMeeting?width=800&height=600")).StatusCode);

                server.Client.DefaultRequestHeaders.Authorization = null;
                Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client.GetAsync("api/PowerAuth/GetClientPin")).StatusCode);
                Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client.GetAsync("api/PowerMeeting/InitializeMeeting?width=800&height=600")).StatusCode);
            }
        }

        [Fact]
        public async Task NegotiateAnswersWithATokenAndRefusesWithout()
        {
            using (var server = new LocalServerProcess("-ClientPin 4321 -MeetingShortId 123-456-789"))
            {
                var token = (await server.AuthAsync("123-456-789", "4321")).Token;
                var negotiation = await Negotiate(server, token);
                Assert.False(string.IsNullOrEmpty(negotiation.ConnectionToken));
                Assert.False(negotiation.TryWebSockets);

                var refused = await Assert.ThrowsAsync<HttpClientException>(() => Negotiate(server, null));
                Assert.Equal(HttpStatusCode.Unauthorized, refused.Response.StatusCode);
            }
        }

        /// <summary>The SignalR client's negotiation, as 001's ClientMeetingManager connects to the hub.</summary>
        static Task<NegotiationResponse> Negotiate(LocalServerProcess server, string token)
        {
            var connection = new HubConnection(server.Client.BaseAddress.ToString());
            if (token != null)
                connection.Headers.Add("Authorization", $"Bearer {token}");
            return new LongPollingTransport().Negotiate(connection, "[{\"Name\":\"MeetingHub\"}]");
        }

        /// <summary>LocalServer.exe under Mono on a free port, started as the README starts it.</summary>
        internal sealed class LocalServerProcess : IDisposable
        {
            readonly BlockingCollection<string> lines = new BlockingCollection<string>();
            public readonly Process Process;
            public readonly int Port = MonoProcess.FreePort();
            public string Output = string.Empty;
            public readonly HttpClient Client;

            public LocalServerProcess(string arguments = "")
            {
                var info = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LocalServer.exe")}\" -Port {Port} {arguments}")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                info.EnvironmentVariables["MONO_IOMAP"] = "all";
                Process = Process.Start(info);
                Process.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
                Process.ErrorDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
                Process.BeginOutputReadLine();
                Process.BeginErrorReadLine();
                WaitForLine("Press ? for command list");
                Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}/") };
            }

            /// <summary>The value of a "NAME: value" line printed at the start.</summary>
            public string Printed(string name) => Output.Split('\n').Select(l => l.Trim()).First(l => l.StartsWith(name + ": ")).Substring(name.Length + 2);

            public void Send(string command) => Process.StandardInput.WriteLine(command);

            public string WaitForLine(string start)
            {
                while (lines.TryTake(out var line, 30000))
                {
                    Output += line + "\n";
                    if (line.StartsWith(start))
                        return line;
                }
                throw new TimeoutException($"No line starting with '{start}' in:\n{Output}");
            }

            public async Task<JObject> GetJsonAsync(string path)
            {
                var response = await Client.GetAsync(path);
                Assert.True(response.IsSuccessStatusCode, $"{path}: {response.StatusCode}");
                return JObject.Parse(await response.Content.ReadAsStringAsync());
            }

            /// <summary>POST api/Auth signed by MeetingAuthDelegatingHandler, as the clients sign in.</summary>
            public Task<HttpResponseMessage> PostAuthAsync(string meeting, string pin, string apiVersion, string nickname = "Tester")
            {
                var client = HttpClientFactory.Create(new MeetingAuthDelegatingHandler());
                return client.PostAsJsonAsync(new Uri(Client.BaseAddress, "api/Auth"), new MeetingAuthData { MeetingId = meeting, MeetingPin = pin, Nickname = nickname, DeviceUniqueId = "device-1", DeviceOs = "Linux", AppVersion = "3.3", ApiVersion = apiVersion });
            }

            public async Task<MeetingAuthToken> AuthAsync(string meeting, string pin, string nickname = "Tester")
            {
                var response = await PostAuthAsync(meeting, pin, "3.3", nickname);
                Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
                return await response.Content.ReadAsAsync<MeetingAuthToken>();
            }

            /// <summary>The error code of a refused sign-in.</summary>
            public async Task<string> AuthErrorAsync(string meeting, string pin, string apiVersion = "3.3")
            {
                var response = await PostAuthAsync(meeting, pin, apiVersion);
                Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
                return (string)JObject.Parse(await response.Content.ReadAsStringAsync())["Error"];
            }

            public void Dispose()
            {
                Client?.Dispose();
                if (!Process.HasExited)
                {
                    Process.StandardInput.WriteLine("EXIT");
                    if (!Process.WaitForExit(20000))
                        Process.Kill();
                }
                Process.Dispose();
            }
        }
    }
}
