/*
 * Holds a client's device, version, user and meeting details as a plain mutable object, each
 * property backed by its own private field. When serialized with Newtonsoft.Json, two properties
 * are written and read under JSON names that differ from their C# names.
 */
using Newtonsoft.Json;

namespace SOLRITRA.Core.Entities
{
    public class MeetingAuthData
    {
        private string _nickname;
        private string _uniqueId;
        private string _deviceOs;
        private string _appVersion;
        private string _apiVersion;
        private string _userId;
        private string _meetingId;
        private string _meetingPin;

        public string Nickname { get => _nickname; set => _nickname = value; }

        /// <summary>
        /// The JSON key is "UniqueId", so renaming the attribute changes the payload that clients
        /// send and read.
        /// </summary>
        [JsonProperty("UniqueId")]
        public string DeviceUniqueId { get => _uniqueId; set => _uniqueId = value; }

        /// <summary>
        /// The JSON key is "AppPlatform", not "DeviceOs".
        /// </summary>
        [JsonProperty("AppPlatform")]
        public string DeviceOs { get => _deviceOs; set => _deviceOs = value; }

        public string AppVersion { get => _appVersion; set => _appVersion = value; }

        public string ApiVersion { get => _apiVersion; set => _apiVersion = value; }

        public string UserId { get => _userId; set => _userId = value; }

        public string MeetingId { get => _meetingId; set => _meetingId = value; }

        public string MeetingPin { get => _meetingPin; set => _meetingPin = value; }
    }
}
