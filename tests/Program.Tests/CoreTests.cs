using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.OAuth;
using SOLRITRA.Core;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Extensions;
using SOLRITRA.Core.Http;
using Xunit;

namespace Program.Tests
{
    [Collection("MeetingTokens")]
    public class MeetingTokenTests
    {
        const string ServerUrl = "http://127.0.0.1:8033/";

        // The address a token names comes from the balancing service the program registers.
        class BalanceMeetingService : IBalanceMeetingService
        {
            public Task<string> GetMeetingServerAsync(Guid meetingId, CancellationToken cancel = default) => Task.FromResult(ServerUrl);
            public Task ClearMeetingServerAsync(Guid meetingId, CancellationToken cancel = default) => Task.CompletedTask;
            public Task<string> GetUnloadedChatServerAsync(CancellationToken cancel = default) => Task.FromResult(ServerUrl);
            public void Dispose() { }
        }

        public MeetingTokenTests() => ServiceLocator.Default.Register<IBalanceMeetingService>(typeof(BalanceMeetingService));

        // What the server's start hands to UseAuthorizationServer: tokens protected through Core's own protector.
        static void UseOptions(TimeSpan expireIn) => MeetingOAuthExtensions.CurrentServerOptions = new OAuthAuthorizationServerOptions
        {
            AccessTokenFormat = new TicketDataFormat(new OAuthAuthorizationProtector()),
            AccessTokenExpireTimeSpan = expireIn
        };

        static MeetingConnection Connection() => new MeetingConnection
        {
            MeetingId = Guid.NewGuid(),
            User = new MeetingUser { UserNickname = "Ann", DeviceUniqueId = "device-1", Roles = new List<string> { MeetingRoles.Moderator } }
        };

        [Fact]
        public async Task ATokenResolvesToItsMeetingDeviceAndRoles()
        {
            UseOptions(TimeSpan.FromMinutes(20));
            var connection = Connection();

            var token = await connection.CreateMeetingTokenAsync();
            var identity = token.Token.ResolveMeetingToken();

            Assert.Equal(connection.MeetingId, identity.MeetingId);
            Assert.Equal("device-1", identity.User.DeviceUniqueId);
            Assert.Equal("Ann", identity.User.UserNickname);
            Assert.Equal(new[] { MeetingRoles.Moderator }, identity.User.Roles);
            Assert.Equal(ServerUrl, token.MeetingServerUrl);
            Assert.InRange(token.ExpirationDate, DateTimeOffset.UtcNow.AddMinutes(19), DateTimeOffset.UtcNow.AddMinutes(21));
        }

        [Fact]
        public async Task AnExpiredOrAlteredTokenIsRefused()
        {
            UseOptions(TimeSpan.FromMinutes(-1));
            var expired = (await Connection().CreateMeetingTokenAsync()).Token;
            Assert.Equal("Token Expired", Assert.Throws<Exception>(() => expired.ResolveMeetingToken()).Message);

            UseOptions(TimeSpan.FromMinutes(20));
            var token = (await Connection().CreateMeetingTokenAsync()).Token;
            var altered = token.Substring(0, 20) + (token[20] == 'A' ? 'B' : 'A') + token.Substring(21);
            Assert.Equal("Invalid token", Assert.Throws<Exception>(() => altered.ResolveMeetingToken()).Message);
        }
    }

    public class CoreCommonTests
    {
        [Fact]
        public void TextEncryptedWithAKeyDecryptsOnlyWithThatKey()
        {
            var secret = Crypto.Encrypt("{\"Product\":\"ROOM-1234\"}", "device-1");

            Assert.Equal("{\"Product\":\"ROOM-1234\"}", Crypto.Decrypt(secret, "device-1"));
            Assert.Equal(string.Empty, Crypto.Decrypt(secret, "device-2"));
        }

        [Fact]
        public void ConverterConvertsAndFallsBackOnWhatItCannotRead()
        {
            var id = Guid.NewGuid();
            Assert.Equal(id, id.ToString().ToGuid());
            Assert.Equal(Guid.Empty, id.ToString("N").ToGuid());
            Assert.Equal(42, "42".ToInteger());
            Assert.Equal(7, "forty-two".ToInteger(7));
            Assert.Equal(9007199254740993L, "9007199254740993".ToLong());
            Assert.Equal((byte)7, Converter.ChangeType("7", typeof(byte?)));
            Assert.Equal(-1L, "x".ToLong(-1L));
            // File types are stored as numbers and read back as the enum.
            Assert.Equal(FileType.Meeting, FileType.Meeting.ToInteger().ToEnum(FileType.Unknown));
            Assert.Equal(FileType.PollFile, "pollfile".ToEnum(FileType.Unknown));
            Assert.Equal(FileType.Unknown, "no such type".ToEnum(FileType.Unknown));
        }

        [Fact]
        public void EmptyMeansNullDbNullAnEmptyStringOrTheEmptyGuid()
        {
            Assert.True(((object)null).IsEmpty());
            Assert.True(DBNull.Value.IsEmpty());
            Assert.True(string.Empty.IsEmpty());
            Assert.True(Guid.Empty.IsEmpty());
            Assert.False(" ".IsEmpty());
            Assert.False(0.IsEmpty());
            Assert.Equal(0m, Converter.ToDecimal(0m, 5m));
            Assert.Equal("00:00:00", Converter.ToString(TimeSpan.Zero, null));
        }

        [Fact]
        public void AJsonObjectComesBackAsTheTypeItNames()
        {
            var terms = new LicenseTerms { Key = "KEY-1", MaxConcurrentUsers = 5 };

            var back = new JsonObject(terms).ToObject();

            Assert.Equal(terms.Key, Assert.IsType<LicenseTerms>(back).Key);
            Assert.Equal(42, new JsonObject(42).ToObject());
            Assert.Equal(Guid.Empty, new JsonObject("guid", null).ToObject());
        }
    }
}
