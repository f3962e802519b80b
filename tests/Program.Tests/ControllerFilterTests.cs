using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using Newtonsoft.Json.Linq;
using SOLRITRA.Core;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Controllers;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Extensions;
using SOLRITRA.Core.Http;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The request rules of the Web API controllers, through Web API's own pipeline in memory: the signed
    /// guest request of api/Auth and the bearer token of the meeting actions.
    /// </summary>
    [Collection("MeetingTokens")]
    public class ControllerFilterTests
    {
        class AuthManager : IMeetingAuthManager
        {
            public Task<MeetingAuthToken> CreateMeetingTokenAsync(string meeting, string pin, string userNickname, string deviceUniqueId, string deviceOs, string appVersion, string apiVersion, string userId, CancellationToken cancel = default)
                => Task.FromResult(new MeetingAuthToken { Token = "token for " + meeting });
            public Task<string> GetClientPinAsync(Guid meetingId, CancellationToken cancel = default) => throw new NotSupportedException();
            public Task CloseMeetingAsync(Guid meetingId, CancellationToken cancel = default) => throw new NotSupportedException();
            public Task<Tuple<string, string, string>> GetMeetingSharedLinkAsync(Guid meetingId, CancellationToken cancel = default) => throw new NotSupportedException();
            public void Dispose() { }
        }

        // The meeting's files: one PDF of a landscape page (200 x 100 points) and a portrait one.
        class MeetingFiles : IMeetingFileServer
        {
            public static readonly Guid MeetingId = Guid.NewGuid(), FileId = Guid.NewGuid();

            public Task<Tuple<MeetingFileServerInfo, byte[]>> GetMeetingFileAsync(Guid fileId, Guid meetingId, CancellationToken cancel = default)
                => Task.FromResult(fileId == FileId && meetingId == MeetingId ? Tuple.Create(new MeetingFileServerInfo { FileId = fileId, Name = "slides.pdf", DeviceUniqueId = "device-1" }, Pdf("[0 0 200 100]", "[0 0 100 200]")) : null);
            public Task CheckIsInMeetingQuotaAsync(Guid meetingId, string deviceUniqueId, int length, CancellationToken cancel = default) => throw new NotSupportedException();
            public Task SetMeetingFileAsync(MeetingFileServerInfo fileServerInfo, Guid meetingId, byte[] data, CancellationToken cancel = default) => throw new NotSupportedException();
            public Task<List<MeetingFileServerInfo>> SetMeetingFilesAsync(Guid meetingId, string deviceUniqueId, HttpRequestMessage request, CancellationToken cancel = default) => throw new NotSupportedException();
            public Task<bool> DeleteMeetingFilesAsync(Guid meetingId, IEnumerable<Guid> filesIds, CancellationToken cancel = default) => throw new NotSupportedException();
            public Task<bool> DeleteAllMeetingFilesAsync(Guid meetingId, IEnumerable<Guid> excludeIds = null, CancellationToken cancel = default) => throw new NotSupportedException();
            public void Dispose() { }

            static byte[] Pdf(params string[] mediaBoxes)
            {
                var pdf = new StringBuilder("%PDF-1.4\n");
                var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", $"<< /Type /Pages /Kids [{string.Join(" ", Array.ConvertAll(mediaBoxes, b => $"{Array.IndexOf(mediaBoxes, b) + 3} 0 R"))}] /Count {mediaBoxes.Length} >>" };
                objects.AddRange(Array.ConvertAll(mediaBoxes, box => $"<< /Type /Page /Parent 2 0 R /MediaBox {box} >>"));
                var offsets = new List<int>();
                for (var i = 0; i < objects.Count; i++)
                {
                    offsets.Add(pdf.Length);
                    pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
                }
                var xref = pdf.Length;
                pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
                offsets.ForEach(offset => pdf.Append($"{offset:D10} 00000 n \n"));
                pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
                return Encoding.ASCII.GetBytes(pdf.ToString());
            }
        }

        // Core's controllers, named: Core's WPF-bound types don't load under Mono, so the assembly isn't scanned.
        class CoreControllers : IHttpControllerTypeResolver
        {
            public ICollection<Type> GetControllerTypes(IAssembliesResolver assembliesResolver) => new[]
            {
                typeof(AuthController), typeof(ClientController), typeof(FilesController), typeof(MeetingController),
                typeof(PollsController), typeof(PowerAuthController), typeof(PowerMeetingController)
            };
        }

        // Sees each request on its way to the server, after the client's own handlers.
        class Relay : DelegatingHandler
        {
            public Func<HttpRequestMessage, Task> OnSend = request => Task.CompletedTask;

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                await OnSend(request);
                return await base.SendAsync(request, cancellationToken);
            }
        }

        readonly HttpServer server;

        public ControllerFilterTests()
        {
            ServiceLocator.Default.Register<ISettingsService>(typeof(DefaultSettingsService));
            ServiceLocator.Default.Register<IMeetingTokenValidator>(typeof(MeetingTokenValidator));
            ServiceLocator.Default.Register<IMeetingAuthManager>(typeof(AuthManager));
            ServiceLocator.Default.Register<IMeetingFileServer>(typeof(MeetingFiles));
            ServiceLocator.Default.Register<IBalanceMeetingService>(typeof(LocalBalanceMeetingService));
            MeetingOAuthExtensions.CurrentServerOptions = new Microsoft.Owin.Security.OAuth.OAuthAuthorizationServerOptions
            {
                AccessTokenFormat = new Microsoft.Owin.Security.DataHandler.TicketDataFormat(new OAuthAuthorizationProtector()),
                AccessTokenExpireTimeSpan = TimeSpan.FromMinutes(20)
            };

            var config = new HttpConfiguration();
            config.Services.Replace(typeof(IHttpControllerTypeResolver), new CoreControllers());
            config.MapHttpAttributeRoutes();
            server = new HttpServer(config);
        }

        // A guest's sign-in, signed as the meeting clients sign it; onSend sees the request before the server does.
        async Task<HttpResponseMessage> SignInAsync(Func<HttpRequestMessage, Task> onSend = null)
        {
            var relay = new Relay { InnerHandler = server };
            if (onSend != null) relay.OnSend = onSend;
            using (var client = new HttpClient(new MeetingAuthDelegatingHandler { InnerHandler = relay }, false))
                return await client.PostAsJsonAsync("http://localhost/api/Auth", new { MeetingId = "meeting-1", MeetingPin = "1234", Nickname = "Ann" });
        }

        static async Task<string> ErrorOf(HttpResponseMessage response) => (string)JObject.Parse(await response.Content.ReadAsStringAsync())["Error"];

        [Fact]
        public async Task ARequestSignedWithTheSharedKeyGetsItsToken()
        {
            var response = await SignInAsync();

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("token for meeting-1", (string)JObject.Parse(await response.Content.ReadAsStringAsync())["Token"]);
        }

        [Fact]
        public async Task ASignatureSentTwiceIsRefusedTheSecondTime()
        {
            AuthenticationHeaderValue first = null;
            Assert.Equal(HttpStatusCode.OK, (await SignInAsync(request => { first = request.Headers.Authorization; return Task.CompletedTask; })).StatusCode);

            var replayed = await SignInAsync(request => { request.Headers.Authorization = first; return Task.CompletedTask; });

            Assert.Equal(HttpStatusCode.Unauthorized, replayed.StatusCode);
            Assert.Equal("A04", await ErrorOf(replayed));
        }

        [Fact]
        public async Task ARequestSignedMoreThanAnHourAgoIsRefused()
        {
            var response = await SignInAsync(async request =>
            {
                var nonce = Guid.NewGuid().ToString("N");
                var timestamp = DateTimeOffset.UtcNow.AddMinutes(-61).ToUnixTimeSeconds();
                var signature = await HMacAuthUtils.CalculateRequestSignatureAsync(request, HMacAuthUtils.SharedKey, nonce, timestamp);
                request.Headers.Authorization = new AuthenticationHeaderValue("SOLRITRA", $"{nonce}:{timestamp}:{signature}");
            });

            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            Assert.Equal("A05", await ErrorOf(response));
        }

        [Fact]
        public async Task AMeetingPdfPageComesAsAPngOnlyWithTheMeetingsToken()
        {
            var connection = new MeetingConnection { MeetingId = MeetingFiles.MeetingId, User = new MeetingUser { UserNickname = "Ann", DeviceUniqueId = "device-1" } };
            var token = (await connection.CreateMeetingTokenAsync()).Token;
            var url = $"http://localhost/api/Meeting/GetPdfPageAsImage/{MeetingFiles.FileId}/2";

            using (var anonymous = new HttpClient(server, false))
            {
                Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync(url)).StatusCode);
                // api/files is declared by one controller only, so it is refused by that controller's token check.
                Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync($"http://localhost/api/files/{MeetingFiles.FileId}")).StatusCode);
            }

            using (var client = new HttpClient(new MeetingTokenDelegatingHandler(token) { InnerHandler = server }, false))
            {
                var response = await client.GetAsync(url);

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("image/png", response.Content.Headers.ContentType.MediaType);
                Assert.Equal("2", string.Join("", response.Content.Headers.GetValues("PagesCount")));
                var png = await response.Content.ReadAsByteArrayAsync();
                // The second page is the portrait one: its longer edge, the height, is drawn 1000 pixels long.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, new ArraySegment<byte>(png, 0, 4));
                Assert.Equal(500, png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19]);
                Assert.Equal(1000, png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23]);
            }
        }

        [Fact]
        public async Task APollReportIsRefusedForAnotherMeeting()
        {
            var connection = new MeetingConnection { MeetingId = MeetingFiles.MeetingId, User = new MeetingUser { UserNickname = "Ann", DeviceUniqueId = "device-1" } };
            var token = (await connection.CreateMeetingTokenAsync()).Token;

            using (var client = new HttpClient(new MeetingTokenDelegatingHandler(token) { InnerHandler = server }, false))
            {
                var response = await client.GetAsync($"http://localhost/api/Polls/GeneratePollDetailedReport/{Guid.NewGuid()}/{Guid.NewGuid()}/device-1/true");

                Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            }
        }
    }
}
