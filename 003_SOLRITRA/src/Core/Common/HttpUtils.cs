/*
 * Static helpers for a web app: they build the site's base URL from the current request, find the
 * local IPv4 address used for outbound traffic, remove entries from the process-wide default
 * MemoryCache, and check for an http or https prefix. The methods share no state with each other.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Runtime.Caching;
using System.Windows.Controls;
using System.Web.Http.Routing;
using System.Net;
using System.Net.Sockets;
using System.Configuration;

namespace SOLRITRA.Core.Common
{
    public abstract class HttpUtils
    {
        private static HttpUtils _instance;

        public static string GetBaseUrl()
        {
            // Outside a request, HttpContext.Current is null, so callers get null rather than a
            // URL.
            var _request = HttpContext.Current != null ? HttpContext.Current.Request : null;
            if (_request == null)
            {
                return null;
            }

            var _basePath = HttpRuntime.AppDomainAppVirtualPath;
            if (_basePath != "/")
            {
                _basePath = "/" + _basePath.TrimStart('/');
            }

            return $"{_request.Url.Scheme}://{_request.Url.Authority}{_basePath}";
        }

        /// <summary>
        /// This method lookup LocalIPAddress not to be 127.0.0.1
        /// </summary>
        public static string GetIPAddress()
        {
            String address = "";

            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
            {
                // A UDP connect sends no packet; it only makes the OS pick the local address
                // routed toward that host, the LocalIpLookupAddress setting (8.8.8.8 when absent).
                socket.Connect(ConfigurationManager.AppSettings["LocalIpLookupAddress"] ?? "8.8.8.8", 65530);
                IPEndPoint endPoint = socket.LocalEndPoint as IPEndPoint;
                address = endPoint.Address.ToString();
            }

            return address;
        }

        /// <summary>
        /// Clear All Memory Cache
        /// </summary>
        public static void ClearAllCacheKey()
        {
            // Keys are copied into a list first, so removing entries does not change the
            // collection being enumerated.
            foreach (var cacheKey in MemoryCache.Default.Select(kvp => kvp.Key).ToList())
            {
                MemoryCache.Default.Remove(cacheKey);
            }
        }

        /// <summary>
        /// Clear Memory Cache
        /// </summary>
        public static void ClearCacheKey(Func<string, bool> find)
        {
            foreach (var cacheKey in MemoryCache.Default.Select(kvp => kvp.Key).ToList())
            {
                // A null predicate removes nothing.
                if (find != null && find(cacheKey))
                {
                    MemoryCache.Default.Remove(cacheKey);
                }
            }
        }

        static public bool ValidHttpURL(string s)
        {
            Regex regex = new Regex("^https?:\\/\\/(.*)", RegexOptions.IgnoreCase);
            return regex.IsMatch(s);
        }
    }
}
