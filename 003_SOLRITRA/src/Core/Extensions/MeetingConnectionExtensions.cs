/*
 * Issues and validates meeting access tokens with the OWIN OAuth authorization server's options.
 * UseMeetingAuthorizationServer must run first at startup: it stores the options in a static slot
 * shared with MeetingOAuthExtensions and adds the OAuth authorization server middleware.
 * CreateMeetingTokenAsync then wraps a meeting connection's identity in a ticket, protects it with
 * the configured access token format and looks up the meeting's server URL. ResolveMeetingToken
 * reverses this, unprotecting the string and rejecting unreadable or expired tickets.
 */
using Microsoft.Owin.Builder;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;
using Owin;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using System;
using System.Security.Claims;
using System.Threading.Tasks;

namespace SOLRITRA.Core.Extensions
{
    public static class MeetingConnectionExtensions
    {
        /// <summary>
        /// Throws ArgumentNullException when app is null, before any options are stored.
        /// </summary>
        public static void UseMeetingAuthorizationServer(this IAppBuilder app, OAuthAuthorizationServerOptions options)
        {
            if (app == null)
            {
                throw new ArgumentNullException("app");
            }

            CurrentServerOptions = options;
            app.Use(typeof(OAuthAuthorizationServerMiddleware), app, options);
        }

        /// <summary>
        /// Backed by MeetingOAuthExtensions.CurrentServerOptions, so both classes read and write
        /// the same value.
        /// </summary>
        public static OAuthAuthorizationServerOptions CurrentServerOptions
        {
            get => MeetingOAuthExtensions.CurrentServerOptions;
            set => MeetingOAuthExtensions.CurrentServerOptions = value;
        }

        public async static Task<MeetingAuthToken> CreateMeetingTokenAsync(MeetingConnection meetingConnection)
        {
            string accessToken;

            AuthenticationTicket ticket;
            DateTimeOffset expires;

            // Without a configured token format the method throws before any ticket is built or
            // any server lookup is made.
            if (CurrentServerOptions.AccessTokenFormat != null)
            {
                var identity = new MeetingConnectionIdentity(meetingConnection);

                var issuedUtc = CurrentServerOptions.SystemClock.UtcNow;
                // Example: issued at 10:00 with a 20-minute AccessTokenExpireTimeSpan gives 10:20,
                // stored in the ticket and returned as ExpirationDate.
                expires = issuedUtc.Add(CurrentServerOptions.AccessTokenExpireTimeSpan);

                var properties = new AuthenticationProperties()
                {
                    IssuedUtc = issuedUtc,
                    ExpiresUtc = expires
                };

                ticket = new AuthenticationTicket(identity, properties);

                accessToken = CurrentServerOptions.AccessTokenFormat.Protect(ticket);
            }
            else
            {
                throw new Exception("MeetingAuthorizationServerMiddleware not initialized. " + Environment.NewLine +
                    "Use app.UseMeetingAuthorizationServer(options) is Startup.cs");
            }

            string serverUrl = string.Empty;

            // The balancing service is resolved for each call and disposed once the server URL has
            // been fetched.
            using (IBalanceMeetingService meetingService = ServiceLocator.Default.Resolve<IBalanceMeetingService>())
            {
                serverUrl = await meetingService.GetMeetingServerAsync(meetingConnection.MeetingId);
            }

            MeetingAuthToken meetingToken = new MeetingAuthToken()
            {
                Token = accessToken,
                User = meetingConnection.User,
                ExpirationDate = expires,
                MeetingServerUrl = serverUrl
            };

            return meetingToken;
        }

        public static MeetingConnectionIdentity ResolveMeetingToken(string token)
        {
            DateTimeOffset currentUtc;
            AuthenticationTicket ticket;
            DateTimeOffset? expires = null;

            if (CurrentServerOptions.AccessTokenFormat == null)
            {
                throw new Exception("MeetingAuthorizationServerMiddleware not initialized. " + Environment.NewLine + 
                    "Use app.UseMeetingAuthorizationServer(options) is Startup.cs");
            }

            currentUtc = CurrentServerOptions.SystemClock.UtcNow;

            // A null ticket means the configured format could not read the token.
            ticket = CurrentServerOptions.AccessTokenFormat.Unprotect(token);
            if (ticket == null)
            {
                throw new Exception("Invalid Token");
            }
            expires = ticket.Properties.ExpiresUtc;

            // A ticket without ExpiresUtc is accepted with no time limit; an expiry equal to the
            // current time also passes, since only strictly earlier values throw.
            if (expires.HasValue)
            {
                if (expires < currentUtc)
                {
                    throw new Exception("Token Expired");
                }
            }

            return new MeetingConnectionIdentity(ticket.Identity as ClaimsIdentity);
        }
    }
}
