// Stand-in for Microsoft.Owin.Security.OAuth (not served): the OAuth authorization server middleware.
// It holds the options that tokens are issued and read with; the options name no token or authorize
// endpoint, so every request goes on to the next middleware.
using System;
using System.Threading.Tasks;
using Owin;

namespace Microsoft.Owin.Security.OAuth
{
    public class OAuthAuthorizationServerMiddleware : OwinMiddleware
    {
        public OAuthAuthorizationServerMiddleware(OwinMiddleware next, IAppBuilder app, OAuthAuthorizationServerOptions options)
            : base(next)
        {
            Options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public OAuthAuthorizationServerOptions Options { get; private set; }

        public override Task Invoke(IOwinContext context)
        {
            return Next.Invoke(context);
        }
    }
}
