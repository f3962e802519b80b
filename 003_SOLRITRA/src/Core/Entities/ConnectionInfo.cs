/*
 * Holds per-connection data for one client: a connection id fixed at construction, plus a meeting
 * user and client IP address that callers assign later.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Owin;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Extensions;
using System.Security.Principal;

namespace SOLRITRA.Core.Entities
{
    public class ConnectionInfo
    {
        private readonly string _connectionId;
        private MeetingUser _meetingUser;

        /// <summary>
        /// The id cannot change after construction, while MeetingUser and IpAddress stay null until
        /// something sets them.
        /// </summary>
        public ConnectionInfo(string connectionId)
        {
            _connectionId = connectionId;
        }

        public string ConnectionId => _connectionId;

        public MeetingUser MeetingUser { get => _meetingUser; set => _meetingUser = value; }

        string _ipAddress;
        public string IpAddress { get => _ipAddress; set => _ipAddress = value; }
    }
}
