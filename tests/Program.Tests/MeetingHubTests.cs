using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Owin;
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.OAuth;
using SOLRITRA.Core;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Extensions;
using SOLRITRA.Core.Http;
using SOLRITRA.Core.Hubs;
using Xunit;

namespace Program.Tests
{
    // The services the program registers, as the hub's authorization reads them: settings left at their
    // defaults (the storage folder written with '/', the folder LocalServer.exe finds under MONO_IOMAP=all), and
    // tokens validated as the local server validates them.
    class DefaultSettingsService : ISettingsService
    {
        public T TryGetValue<T>(string key, T defaultValue = default) => key == "StorageFolder" ? (T)(object)"{Temp}/SolritraServer/" : defaultValue;
        public bool TrySetValue<T>(string key, T value, bool encrypt = false) => false;
        public void Reset() { }
        public void Dispose() { }
    }

    class MeetingTokenValidator : IMeetingTokenValidator
    {
        public MeetingConnectionIdentity ValidateMeetingToken(string token, string ipAddress) => token.ResolveMeetingToken();
        public void Dispose() { }
    }

    class LocalBalanceMeetingService : IBalanceMeetingService
    {
        public Task<string> GetMeetingServerAsync(Guid meetingId, CancellationToken cancel = default) => Task.FromResult("http://127.0.0.1:8033/");
        public Task ClearMeetingServerAsync(Guid meetingId, CancellationToken cancel = default) => Task.CompletedTask;
        public Task<string> GetUnloadedChatServerAsync(CancellationToken cancel = default) => Task.FromResult(string.Empty);
        public void Dispose() { }
    }

    [Collection("MeetingTokens")]
    class MeetingTrackerService : IMeetingTrackerService
    {
        public static readonly List<Guid> Updated = new List<Guid>();
        public Task StartConnectionAsync(Guid meetingId, MeetingConnectionInfo connectionInfo, CancellationToken cancel = default(CancellationToken)) => Task.CompletedTask;
        public Task EndConnectionAsync(string connectionId, CancellationToken cancel = default(CancellationToken)) => Task.CompletedTask;
        public Task UpdateConnectionAsync(IEnumerable<string> connectionIds, CancellationToken cancel = default(CancellationToken)) => Task.CompletedTask;
        public Task ClearConnectionsAsync(Guid meetingId, CancellationToken cancel = default(CancellationToken)) => Task.CompletedTask;
        public Task ClearAllConnectionsAsync(CancellationToken cancel = default(CancellationToken)) => Task.CompletedTask;
        public Task UpdateMeetingDataAsync(Guid meetingId, bool hasData, int documentsCount, CancellationToken cancel = default(CancellationToken))
        {
            lock (Updated) Updated.Add(meetingId);
            return Task.CompletedTask;
        }
        public void Dispose() { }
    }

    public class MeetingHubTests
    {
        public MeetingHubTests()
        {
            ServiceLocator.Default.Register<ISettingsService>(typeof(DefaultSettingsService));
            ServiceLocator.Default.Register<IMeetingTokenValidator>(typeof(MeetingTokenValidator));
            ServiceLocator.Default.Register<IBalanceMeetingService>(typeof(LocalBalanceMeetingService));
            MeetingOAuthExtensions.CurrentServerOptions = new OAuthAuthorizationServerOptions
            {
                AccessTokenFormat = new TicketDataFormat(new OAuthAuthorizationProtector()),
                AccessTokenExpireTimeSpan = TimeSpan.FromMinutes(20)
            };
        }

        static readonly Guid MeetingId = Guid.NewGuid();

        static async Task<string> ModeratorTokenAsync() => (await new MeetingConnection
        {
            MeetingId = MeetingId,
            User = new MeetingUser { UserNickname = "Ann", DeviceUniqueId = "device-1", Roles = new List<string> { MeetingRoles.Moderator } }
        }.CreateMeetingTokenAsync()).Token;

        // A SignalR connect request as the OWIN host hands it to the hub.
        static Dictionary<string, object> Environment(string query, string authorization = null)
        {
            var headers = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase) { ["Host"] = new[] { "127.0.0.1:8033" } };
            if (authorization != null)
                headers["Authorization"] = new[] { authorization };
            return new Dictionary<string, object>
            {
                ["owin.RequestScheme"] = "http",
                ["owin.RequestPathBase"] = "",
                ["owin.RequestPath"] = "/signalr/connect",
                ["owin.RequestQueryString"] = query,
                ["owin.RequestHeaders"] = headers,
            };
        }

        static bool Authorize(Dictionary<string, object> environment) =>
            new MeetingAuthorizeAttribute().AuthorizeHubConnection(new HubDescriptor { Name = "MeetingHub" }, new ServerRequest(environment));

        [Fact]
        public void AConnectionWithoutATokenIsRefused()
        {
            var environment = Environment("transport=webSockets");

            Assert.False(Authorize(environment));
            Assert.False(environment.ContainsKey("server.User"));
        }

        [Fact]
        public void AConnectionWithABadTokenIsRefused()
        {
            var environment = Environment("transport=webSockets", "Bearer not-a-meeting-token");

            Assert.False(Authorize(environment));
            Assert.False(environment.ContainsKey("server.User"));
        }

        [Fact]
        public async Task AConnectionWithAGoodTokenIsAcceptedAsItsMeetingUser()
        {
            var environment = Environment("transport=webSockets&auth=" + Uri.EscapeDataString(await ModeratorTokenAsync()));

            Assert.True(Authorize(environment));
            var identity = Assert.IsType<MeetingConnectionIdentity>(((IPrincipal)environment["server.User"]).Identity);
            Assert.Equal(MeetingId, identity.MeetingId);
            Assert.Equal("device-1", identity.User.DeviceUniqueId);
        }

        [Fact]
        public async Task AModeratorIsNeverDisconnectedByItsOwnCall()
        {
            var environment = Environment("transport=webSockets", "Bearer " + await ModeratorTokenAsync());
            Assert.True(Authorize(environment));
            var hub = new MeetingHub { Context = new HubCallerContext(new ServerRequest(environment), "connection-1") };

            Assert.False(hub.DisconnectUsers(new List<string> { "device-1" }));
        }

        [Fact]
        public async Task AModeratorUpdatesTheDataOfItsOwnMeetingOnly()
        {
            ServiceLocator.Default.Register<IMeetingTrackerService>(typeof(MeetingTrackerService));
            var environment = Environment("transport=webSockets", "Bearer " + await ModeratorTokenAsync());
            Assert.True(Authorize(environment));
            var hub = new MeetingHub { Context = new HubCallerContext(new ServerRequest(environment), "connection-1") };
            var otherMeetingId = Guid.NewGuid();

            await hub.UpdateMeetingData(otherMeetingId, true, 3);
            await hub.UpdateMeetingData(MeetingId, true, 3);

            Assert.DoesNotContain(otherMeetingId, MeetingTrackerService.Updated);
            Assert.Contains(MeetingId, MeetingTrackerService.Updated);
        }
    }

    public class MeetingAuthSigningTests
    {
        public MeetingAuthSigningTests() => ServiceLocator.Default.Register<ISettingsService>(typeof(DefaultSettingsService));

        class SentRequest : HttpMessageHandler
        {
            public HttpRequestMessage Request;
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Request = request;
                return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK));
            }
        }

        // The hub node's login: MeetingAuthData posted to api/Auth through MeetingAuthDelegatingHandler.
        static async Task<HttpRequestMessage> SignedLoginAsync()
        {
            var sent = new SentRequest();
            using (var client = new HttpClient(new MeetingAuthDelegatingHandler { InnerHandler = sent }))
                await client.PostAsJsonAsync("http://127.0.0.1:8033/api/Auth", new MeetingAuthData { MeetingId = "123456", MeetingPin = "1234", Nickname = "HUB_node", DeviceUniqueId = "node-1" });
            return sent.Request;
        }

        static async Task<HttpAuthenticationContext> AuthenticateAsync(HttpRequestMessage request)
        {
            var context = new HttpAuthenticationContext(new HttpActionContext { ControllerContext = new HttpControllerContext { Request = request } }, null);
            await new MeetingAuthFilterAttribute().AuthenticateAsync(context, CancellationToken.None);
            return context;
        }

        [Fact]
        public async Task ALoginSignedByTheHandlerPassesTheAuthFilter()
        {
            var context = await AuthenticateAsync(await SignedLoginAsync());

            Assert.Null(context.ErrorResult);
            Assert.NotNull(context.Principal);
        }

        [Fact]
        public async Task ALoginSignedWithAnotherKeyIsRefused()
        {
            var request = await SignedLoginAsync();
            var nonce = Guid.NewGuid().ToString("N");
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var signature = await HMacAuthUtils.CalculateRequestSignatureAsync(request, "another key", nonce, timestamp);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("SOLRITRA", $"{nonce}:{timestamp}:{signature}");

            var context = await AuthenticateAsync(request);

            Assert.NotNull(context.ErrorResult);
            Assert.Null(context.Principal);
        }
    }
}
