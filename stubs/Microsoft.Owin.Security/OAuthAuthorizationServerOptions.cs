// Stand-in for Microsoft.Owin.Security.OAuth (not served): the options of the OAuth authorization
// server that the meeting token code reads.
using System;
using Microsoft.Owin.Infrastructure;

namespace Microsoft.Owin.Security.OAuth
{
    public class OAuthAuthorizationServerOptions
    {
        public OAuthAuthorizationServerOptions()
        {
            AccessTokenExpireTimeSpan = TimeSpan.FromMinutes(20);
            SystemClock = new SystemClock();
        }

        /// <summary>
        /// Protects and reads the access tokens the server issues.
        /// </summary>
        public ISecureDataFormat<AuthenticationTicket> AccessTokenFormat { get; set; }

        /// <summary>
        /// How long an access token stays valid after it is issued.
        /// </summary>
        public TimeSpan AccessTokenExpireTimeSpan { get; set; }

        public ISystemClock SystemClock { get; set; }

        /// <summary>
        /// Whether tokens may be requested over plain http.
        /// </summary>
        public bool AllowInsecureHttp { get; set; }
    }
}
