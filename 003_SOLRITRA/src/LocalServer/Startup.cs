using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Owin;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hosting;
using Microsoft.AspNet.SignalR.Infrastructure;
using Microsoft.AspNet.SignalR.Owin.Middleware;
using Microsoft.Owin;
using Microsoft.Owin.Mapping;
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.OAuth;
using Owin;
using SOLRITRA.Core.Extensions;
using SOLRITRA.Core.Http;

namespace SOLRITRA.LocalServer
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    /// <summary>
    /// The OWIN pipeline that WebApp.Start builds: meeting tokens, the SignalR hubs at /signalr and Web API.
    /// </summary>
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            // Meeting tokens are issued and read through these options (MeetingOAuthExtensions); the server
            // listens on plain http.
            app.UseAuthorizationServer(new OAuthAuthorizationServerOptions
            {
                AllowInsecureHttp = true,
                AccessTokenFormat = new TicketDataFormat(new OAuthAuthorizationProtector())
            });

            // SignalR at /signalr: the hubs carry their own authorization attributes and use GlobalHost
            // statically; connection tokens are protected by SignalR's own DefaultProtectedData.
            var disposing = app.Properties.TryGetValue("host.OnAppDisposing", out var token) ? (CancellationToken)token : CancellationToken.None;
            var protectedData = new DefaultProtectedData();
            GlobalHost.DependencyResolver.Register(typeof(IProtectedData), () => protectedData);
            GlobalHost.DependencyResolver.InitializeHost(typeof(Startup).FullName, disposing);
            var signalR = app.New();
            signalR.Use(typeof(HubDispatcherMiddleware), new HubConfiguration { Resolver = GlobalHost.DependencyResolver });
            app.Use(typeof(MapMiddleware), new MapOptions { PathMatch = new PathString("/signalr"), Branch = (AppFunc)signalR.Build(typeof(AppFunc)) });

            // Web API: the attribute routes, and a convention route for the actions without [Route]. The
            // controllers carry their own filters.
            var config = new HttpConfiguration();
            // Mono can't load Core's types that hold WPF fields (PresentationCore); none of them is a controller.
            config.Services.Replace(typeof(IHttpControllerTypeResolver), new DefaultHttpControllerTypeResolver(IsController));
            config.MapHttpAttributeRoutes();
            config.Routes.MapHttpRoute("DefaultApi", "api/{controller}/{action}/{id}", new { id = RouteParameter.Optional });
            config.EnsureInitialized();
            app.Use(typeof(HttpMessageHandlerAdapter), new HttpMessageHandlerOptions
            {
                MessageHandler = new HttpServer(config),
                BufferPolicySelector = new OwinBufferPolicySelector(),
                ExceptionLogger = ExceptionServices.GetLogger(config),
                ExceptionHandler = ExceptionServices.GetHandler(config),
                AppDisposing = disposing
            });
        }

        private static bool IsController(Type type)
        {
            try
            {
                return type != null && type.IsClass && type.IsVisible && !type.IsAbstract && typeof(IHttpController).IsAssignableFrom(type)
                    && type.Name.EndsWith("Controller", StringComparison.OrdinalIgnoreCase);
            }
            catch (TypeLoadException)
            {
                return false;
            }
        }
    }
}
