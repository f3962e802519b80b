/*
 * Wires an OAuth authorization server into the OWIN pipeline and keeps its options in a static
 * field. The two token helpers read that field, so UseAuthorizationServer must run before either
 * is called. CreateMeetingTokenAsync turns a meeting connection into a signed access ticket, looks
 * up the meeting's server URL and returns both together. ResolveMeetingToken reverses the process:
 * it unprotects a token, rejects missing or expired tickets and rebuilds the connection identity.
 */
using Microsoft.Owin.Infrastructure;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;
using Owin;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace SOLRITRA.Core.Extensions
{
    public static class MeetingOAuthExtensions
    {
        /// <summary>
        /// Shared process-wide: the last options passed to UseAuthorizationServer are the ones
        /// every token is created and checked with.
        /// </summary>
        public static OAuthAuthorizationServerOptions CurrentServerOptions = null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UseAuthorizationServer(this IAppBuilder app, OAuthAuthorizationServerOptions options)
        {
            // Verify input
            if (app == null)
                throw new ArgumentNullException(nameof(app));

            //set static instance of OAuthAuthorizationServerOptions
            CurrentServerOptions = options;

            // The same options instance is given to the middleware and kept in the static field,
            // so tokens issued here are readable by the middleware and the reverse.
            app.Use(typeof(OAuthAuthorizationServerMiddleware), app, options);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static async Task<MeetingAuthToken> CreateMeetingTokenAsync(this MeetingConnection meetingConnection)
        {
            if (CurrentServerOptions.AccessTokenFormat == null)
                throw new Exception($"MeetingAuthorizationServerMiddleware not initialized. {Environment.NewLine}Use app.UseMeetingAuthorizationServer(options) is Startup.cs");

            var serverIdentity = new MeetingConnectionIdentity(meetingConnection);
            DateTimeOffset currentUtc = CurrentServerOptions.SystemClock.UtcNow;
            // Expiry is the options' clock time plus AccessTokenExpireTimeSpan; with a 20-minute
            // span, a ticket expires 20 minutes after its IssuedUtc.
            DateTimeOffset expiration = currentUtc.Add(CurrentServerOptions.AccessTokenExpireTimeSpan);

            var ticket = new AuthenticationTicket(serverIdentity,
                new AuthenticationProperties()
                {
                    IssuedUtc = currentUtc,
                    ExpiresUtc = expiration
                });

            string accessToken = null;
            // Protect serializes and protects the ticket with the configured format;
            // ResolveMeetingToken relies on Unprotect of the same format.
            accessToken = CurrentServerOptions.AccessTokenFormat.Protect(ticket);

            string meetingServerUrl = string.Empty;
            // The resolved service is disposed as soon as the server URL has been fetched.
            using (var meetingEngineCommunicationService = ServiceLocator.Default.Resolve<IBalanceMeetingService>())
            {
                meetingServerUrl = await meetingEngineCommunicationService.GetMeetingServerAsync(meetingConnection.MeetingId);
            }

            return new MeetingAuthToken()
            {
                Token = accessToken,
                User = meetingConnection.User,
                ExpirationDate = expiration,
                MeetingServerUrl = meetingServerUrl
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static MeetingConnectionIdentity ResolveMeetingToken(this string token)
        {

            if (CurrentServerOptions.AccessTokenFormat == null)
                throw new Exception($"AuthorizationServerMiddleware not initialized. {Environment.NewLine}Use app.UseAuthorizationServer(options) is Startup.cs");

            // Unprotect is called before the null check, which treats a token that cannot be read
            // as invalid.
            var ticket = CurrentServerOptions.AccessTokenFormat.Unprotect(token);
            DateTimeOffset currentUtc = CurrentServerOptions.SystemClock.UtcNow;

            if (ticket is null)
                throw new Exception("Invalid token");

            // A ticket without ExpiresUtc passes this check and is accepted regardless of age.
            if (ticket.Properties.ExpiresUtc.HasValue && ticket.Properties.ExpiresUtc.Value < currentUtc)
                throw new Exception("Token Expired");

            // The ticket identity is cast to ClaimsIdentity to rebuild the meeting identity; an
            // identity of another type makes the cast throw.
            return new MeetingConnectionIdentity((System.Security.Claims.ClaimsIdentity)ticket.Identity);
        }
    }
}
