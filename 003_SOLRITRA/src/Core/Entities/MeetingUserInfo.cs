/*
 * Extends a meeting user with per-connection state: the connection ids, the connected device ids,
 * a hub device id and an input-rights string. None of these are written to JSON. The copy
 * constructor chains to the parameterless one, so both lists exist before the identity fields are
 * copied over.
 */
namespace SOLRITRA.Core.Entities
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    public class MeetingUserInfo : MeetingUser
    {
        /// <summary>
        /// Both lists are created once in the constructor and never replaced. Callers add and
        /// remove entries through the exposed properties.
        /// </summary>
        private readonly List<string> connectionIds;
        private readonly List<string> connectedDevicesUniqueIds;

        private string hubDeviceUniqueId;
        private string userInputRights;

        [JsonIgnore]
        public List<string> ConnectionIds => this.connectionIds;

        [JsonIgnore]
        public List<string> ConnectedDevicesUniqueIds => this.connectedDevicesUniqueIds;

        /// <summary>
        /// The connections the device holds, one per open client.
        /// </summary>
        [JsonIgnore]
        public int DevicesCount => this.connectionIds.Count;

        [JsonIgnore]
        public string HubDeviceUniqueId
        {
            get => this.hubDeviceUniqueId;
            set => this.hubDeviceUniqueId = value;
        }

        [JsonIgnore]
        public string UserInputRights
        {
            get => this.userInputRights;
            set => this.userInputRights = value;
        }

        public MeetingUserInfo()
        {
            this.connectionIds = new List<string>();
            this.connectedDevicesUniqueIds = new List<string>();
        }

        /// <summary>
        /// Chaining to this() leaves both lists empty but non-null.
        /// </summary>
        public MeetingUserInfo(MeetingUser meetingUser)
            : this()
        {
            this.UserId = meetingUser.UserId;
            this.DeviceUniqueId = meetingUser.DeviceUniqueId;
            this.UserNickname = meetingUser.UserNickname;
            this.Roles = meetingUser.Roles;
        }
    }
}
