/*
 * Gates SignalR hub connections and later hub method calls. AuthorizeHubConnection reads two
 * settings, then checks the URL scheme, a Bearer Authorization header and the client's IP error
 * count. It then validates the token and stores a GenericPrincipal under "server.User" in the
 * request environment. AuthorizeHubMethodInvocation reads that same environment entry back and
 * lets a call through only when it holds an authenticated identity.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Owin;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Extensions;
using System;
using System.Security.Principal;

namespace SOLRITRA.Core.Hubs
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
    public class MeetingHubAuthorizeAttribute : AuthorizeAttribute
    {
        /// <summary>
        /// 回调中获取授权
        /// </summary>
        /// <param name="hubDescriptor"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        public override bool AuthorizeHubConnection(HubDescriptor hubDescriptor, IRequest request)
        {
            bool ipBlock;
            bool requireHttps;
            // The settings service is disposed in finally, so it is released even if reading a
            // value throws; both flags get false as the fallback value.
            var settingsService = ServiceLocator.Default.Resolve<ISettingsService>();
            try
            {
                ipBlock = settingsService.TryGetValue<bool>("IPBlockEnabled", false);
                requireHttps = settingsService.TryGetValue<bool>("RequireHttps", false);
            }
            finally
            {
                if (settingsService != null)
                    settingsService.Dispose();
            }

            if (requireHttps)
            {
                //检查 Https 协议
                if (request.Url.Scheme != Uri.UriSchemeHttps)
                    return false;
            }

            //检查 Header是否包含授权标识
            if (request.Headers == null)
                return false;

            var auth = request.Headers["Authorization"];
            if (auth == null) //没有授权
                return false;

            const string schemetype = "Bearer";
            if (!auth.StartsWith(schemetype, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // "Bearer" is six characters, so Substring(6) drops the scheme and Trim drops the
            // separating space, e.g. "Bearer abc" gives "abc". The prefix match ignores case, so
            // "bearer abc" passes too.
            var token = auth.Substring(6)?.Trim();
            if (string.IsNullOrEmpty(token))
                return false;

            //IpBlock
            if (ipBlock && request.HasIpExceededErrors())
                return false;

            // Negotiate requests are accepted after the header and IP checks without validating
            // the token, so no principal is stored for them here.
            if (IsNegotiationRequest(request))
                return true;

            MeetingConnectionIdentity meetingIdentity = null;
            try
            {
                var ipAddress = request.GetClientIpAddress();
                using (var validator = ServiceLocator.Default.Resolve<IMeetingTokenValidator>())
                {
                    // 基于本地token的验证
                    meetingIdentity = validator.ValidateMeetingToken(token, ipAddress);
                }

                // A null identity is turned into an exception so the catch treats it like a
                // validator failure and counts an IP error when blocking is on.
                if (meetingIdentity == null)
                    throw new UnauthorizedAccessException();
            }
            catch
            {
                //验证 失败 - 记录验证失败错误
                if (ipBlock)
                {
                    //增加错误次数
                    request.IncreaseIpErrors();
                }
                // Any exception from IP lookup, resolving or validating ends here as a rejection.
                return false;
            }

            // Set the current user
            request.Environment["server.User"] = new GenericPrincipal(meetingIdentity, meetingIdentity?.User?.Roles?.ToArray());
            // Roles come from the identity's user; if the user or its roles are null, the
            // principal gets a null role array.
            return true;
        }

        /// <summary>
        /// 获取权限
        /// </summary>
        /// <param name="hubIncomingInvokerContext"></param>
        /// <param name="appliesToMethod"></param>
        /// <returns></returns>
        public override bool AuthorizeHubMethodInvocation(IHubIncomingInvokerContext hubIncomingInvokerContext, bool appliesToMethod)
        {
            var hubCallerContext = (HubCallerContext)hubIncomingInvokerContext.Hub.Context;
            var environment = hubCallerContext.Request.Environment;

            // Set the current user
            var principal = environment["server.User"] as GenericPrincipal;
            //本地用户
            if (principal == null)
                return false;

            // Each check rejects the call when the connection step stored no principal or stored
            // one that is not authenticated.
            if (principal.Identity == null)
                return false;

            //本地合法
            if (!principal.Identity.IsAuthenticated)
                return false;

            // The hub context is rebuilt over the same environment dictionary and connection id,
            // so the hub sees a request that carries the stored principal.
            hubIncomingInvokerContext.Hub.Context = new HubCallerContext(new ServerRequest(environment), hubCallerContext.ConnectionId);

            return true;
        }

        /// <summary>
        /// 是否为协商请求
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private static bool IsNegotiationRequest(IRequest request)
        {
            // Matches any path ending in "/negotiate", ignoring case, e.g. "/signalr/negotiate".
            return request.LocalPath.EndsWith("/negotiate", StringComparison.OrdinalIgnoreCase);
        }
    }
}
