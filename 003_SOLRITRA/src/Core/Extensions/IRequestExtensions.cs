using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hosting;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Transports;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Http;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace SOLRITRA.Core.Extensions
{
    public static class IRequestExtensions
    {
        /// <summary>
        /// Returns request IP Address.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static string GetClientIpAddress(this IRequest request)
        {
            // A null request or environment yields an empty string rather than throwing.
            IDictionary<string, object> clientIpAddress = request == null ? null : request.Environment;
            // OWIN exposes the caller address under "server.RemoteIpAddress"; a missing key also
            // gives an empty string.
            return clientIpAddress == null || !request.Environment.TryGetValue("server.RemoteIpAddress", out var clientIp) ? string.Empty : Converter.ToString(clientIp, string.Empty);
        }

        /// <summary>
        /// Returns if the Request IP has exceeded errors.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static bool HasIpExceededErrors(this IRequest request) => IPBlocker.HasExceededErrors(request.GetClientIpAddress());

        /// <summary>
        /// Increase error for the request IP.
        /// </summary>
        /// <param name="request"></param>
        public static void IncreaseIpErrors(this IRequest request) => IPBlocker.IncreaseErrors(request.GetClientIpAddress());

        /// <summary>
        /// Returns the Web API request's IP Address, from the OWIN environment that an OWIN host
        /// keeps among the request's properties; empty when there is none.
        /// </summary>
        public static string GetClientIpAddress(this HttpRequestMessage request)
        {
            object clientIp = null;
            return request?.GetOwinEnvironment()?.TryGetValue("server.RemoteIpAddress", out clientIp) == true ? Converter.ToString(clientIp, string.Empty) : string.Empty;
        }

        public static bool HasIpExceededErrors(this HttpRequestMessage request) => IPBlocker.HasExceededErrors(request.GetClientIpAddress());

        public static void IncreaseIpErrors(this HttpRequestMessage request) => IPBlocker.IncreaseErrors(request.GetClientIpAddress());

        /// <summary>
        /// Forgets the errors counted for the request IP.
        /// </summary>
        public static void ClearErrors(this HttpRequestMessage request) => IPBlocker.ClearErrors(request.GetClientIpAddress());

        /// <summary>
        /// Returns the <see cref="HostContext"/> from transport.
        /// </summary>
        /// <param name="transport"></param>
        /// <returns></returns>
        public static HostContext GetContext(this WebSocketTransport transport)
        {
            if (transport == null)
            {
                return null;
            }

            // The transport keeps its context in a non-public instance property, read here through
            // reflection; if it is absent, null is returned.
            var contextProperty = transport.GetType().GetProperty("Context", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var context = contextProperty == null ? null : contextProperty.GetValue(transport);

            // Returns null when the property holds something other than a HostContext.
            return context as HostContext;
        }

        /// <summary>
        /// Returns context value from environment.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="context"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static T GetEnvironmentValue<T>(this HostContext context, string key)
        {
            if (context == null)
            {
                return default;
            }

            object data = null;
            // Yields default when the environment is null, the key is missing or the value is not
            // of type T, so callers cannot tell a stored default from a miss.
            return (context.Environment?.TryGetValue(key, out data) ?? false) && data is T ? ((T)data) : default;
        }

        /// <summary>
        /// Returns context value from environment.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="context"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static T GetEnvironmentValue<T>(this HubCallerContext context, string key)
        {
            if (context == null)
            {
                return default;
            }

            object data = null;
            // Request is dereferenced without a null check; only the environment is guarded.
            return (context.Request.Environment?.TryGetValue(key, out data) ?? false) && data is T ? ((T)data) : default;
        }
    }
}
