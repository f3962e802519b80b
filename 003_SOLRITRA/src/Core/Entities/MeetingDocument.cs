/*
 * Holds a meeting's document record: its name, folder, owning meeting, creation time and a
 * reassignable file id. The constructor looks up a messenger for the meeting by key, and replacing
 * a non-empty file id notifies that messenger with the previous id and this document.
 */
using Newtonsoft.Json;
using SOLRITRA.Core.Common;
using System;

namespace SOLRITRA.Core.Entities
{
    public class MeetingDocument
    {
        private readonly Messenger messenger;
        private Guid _MeetingId;
        private string _Name;
        private string _FolderName;
        private string _DeviceUniqueId;
        private DateTimeOffset _CreationDate;
        public Guid _FileId;

        public Guid MeetingId { get => _MeetingId; private set => _MeetingId = value; }

        public string Name { get => _Name; private set => _Name = value; }

        [JsonProperty]
        public string FolderName { get => _FolderName; private set => _FolderName = value; }

        public string DeviceUniqueId { get => _DeviceUniqueId; set => _DeviceUniqueId = value; }

        [JsonProperty]
        public DateTimeOffset CreationDate { get => _CreationDate; private set => _CreationDate = value; }

        public Guid FileId
        {
            get => _FileId;
            set
            {
                if (_FileId != value)
                {
                    // Only a real previous file is reported, so Empty→A sends nothing, while A→B
                    // sends A.
                    if (_FileId != Guid.Empty)
                    {
                        messenger?.Notify("MeetingCommandsRemoveFile", _FileId, this);
                    }

                    _FileId = value;
                }
            }
        }

        [JsonConstructor]
        public MeetingDocument(string name, string folderName, Guid meetingId)
        {
            // Starts as the current time, but a deserialized stored CreationDate can overwrite it
            // through its [JsonProperty] private setter.
            _CreationDate = DateTimeOffset.Now;
            _Name = name;
            _FolderName = folderName;
            _MeetingId = meetingId;

            // The key embeds the meeting id, so each meeting gets its own messenger; the setter's
            // ?. skips notifying when this is null.
            this.messenger = ServiceLocator.Default.ResolveKey<Messenger>($"MeetingMessenger[{meetingId}]");
        }
    }
}
