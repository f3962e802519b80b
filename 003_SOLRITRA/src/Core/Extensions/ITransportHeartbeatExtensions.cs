/*
 * Lazily filters the connections a SignalR transport heartbeat tracks, keeping those whose
 * connectionData query value mentions the hub name and that pass the optional caller predicate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Microsoft.AspNet.SignalR.Transports;

namespace SOLRITRA.Core.Extensions
{
    public static class ITransportHeartbeatExtensions
    {
        public static IEnumerable<ITrackingConnection> GetConnectionsInHub(this ITransportHeartbeat transportHeartbeat, string hubName, Func<ITrackingConnection, bool> find = null)
        {
            var connections = transportHeartbeat.GetConnections();
            if (connections == null || !connections.Any())
            {
                yield break;
            }

            foreach (var con in connections)
            {
                var connectionData = con?.Url?.Query == null ? null : HttpUtility.ParseQueryString(con.Url.Query)["connectionData"];
                // Matching is a case-insensitive substring test on the raw connectionData value,
                // so hub name "chat" also matches a value naming "ChatAdmin"; connections without
                // a URL query are skipped.
                if (connectionData == null || connectionData.IndexOf(hubName, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                if (find != null && !find(con))
                {
                    continue;
                }
                yield return con;
            }
        }
    }
}
