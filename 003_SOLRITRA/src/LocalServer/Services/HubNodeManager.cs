/*
 * Keeps a server URL, meeting id and meeting pin fixed at construction and returns them together
 * as connection details on request.
 */
using System;
using SOLRITRA.Core.HubsNode;

namespace SOLRITRA.LocalServer.Services
{
    public class HubNodeManager : IHubNodeManager
    {
        private readonly String _serverUrl;
        private readonly String _meetingId;
        private readonly String _meetingPin;
        /// <summary>
        /// Values are stored as given, unchecked; nulls pass through into every connection.
        /// </summary>
        public HubNodeManager(string serverUrl, string meetingId, string meetingPin)
        {
            _serverUrl = serverUrl;
            _meetingId = meetingId;
            _meetingPin = meetingPin;
        }

        /// <summary>
        /// Each call creates a new HubNodeConnection, so edits to one returned object don't reach
        /// later calls.
        /// </summary>
        public HubNodeConnection GetHubNodeConnection()
        {
            return new HubNodeConnection() 
            {
                ServerUrl = _serverUrl,
                MeetingId = _meetingId, 
                MeetingPin = _meetingPin
            };
        }
    }
}
