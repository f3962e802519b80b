// Stand-in for Microsoft.Owin.Hosting (not served): starts a Startup class's OWIN pipeline on a URL.
// The pipeline is built by the served Microsoft.Owin's own AppBuilder and served by OwinHttpListener.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Owin;

namespace Microsoft.Owin.Hosting
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public static class WebApp
    {
        /// <summary>
        /// Creates TStartup, calls its Configuration(IAppBuilder) and listens on url (e.g. http://*:8033);
        /// disposing the result stops the listener and signals host.OnAppDisposing.
        /// </summary>
        public static IDisposable Start<TStartup>(string url)
        {
            var disposing = new CancellationTokenSource();
            var builder = (IAppBuilder)Activator.CreateInstance(typeof(OwinContext).Assembly.GetType("Microsoft.Owin.Builder.AppBuilder", true));
            builder.Properties["owin.Version"] = "1.0";
            builder.Properties["host.AppName"] = typeof(TStartup).FullName;
            builder.Properties["host.OnAppDisposing"] = disposing.Token;
            builder.Properties["host.Addresses"] = new List<IDictionary<string, object>>();
            builder.Properties["server.Capabilities"] = OwinHttpListener.Capabilities;

            var startup = Activator.CreateInstance(typeof(TStartup));
            typeof(TStartup).GetMethod("Configuration", new[] { typeof(IAppBuilder) }).Invoke(startup, new object[] { builder });
            var app = (AppFunc)builder.Build(typeof(AppFunc));

            return new OwinHttpListener(url, app, disposing);
        }
    }
}
