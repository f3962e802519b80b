/*
 * Carries the server address, meeting id and meeting pin used to reach a meeting on a hub server,
 * as plain settable properties.
 */
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;

namespace SOLRITRA.Core.HubsNode
{
    public class HubNodeConnection
    {
        /// <summary>
        /// Fields start null and the setters store any value unchecked.
        /// </summary>
        private string serverUrl;
        private string meetingId;
        private string meetingPin;

        public string ServerUrl 
        {
            get { return serverUrl; }
            set { serverUrl = value; }
        }

        public string MeetingId
        {
            get { return meetingId; }
            set { meetingId = value; }
        }
        public string MeetingPin
        {
            get { return meetingPin; }
            set { meetingPin = value; }
        }
    }
}
