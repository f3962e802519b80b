/*
 * Holds a meeting document's meeting id, name, device unique id, folder name and file id as plain
 * settable properties with no logic.
 */
using System;

namespace SOLRITRA.Core.Entities
{
    public class ServerMeetingDocument
    {
        public Guid MeetingId
        {
            get;
            set;
        }
        public string Name
        {
            get;
            set;
        }
        public string DeviceUniqueId
        {
            get;
            set;
        }
        public string FolderName
        {
            get;
            set;
        }
        public Guid FileId
        {
            get;
            set;
        }
    }
}
