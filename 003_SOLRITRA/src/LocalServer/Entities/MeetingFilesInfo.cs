/*
 * Maps the MeetingFilesInfo table, describing a file shared in a meeting by a device.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SOLRITRA.LocalServer.Entities {
    [Table("MeetingFilesInfo")]
    public class MeetingFilesInfo {
        /// <summary>
        /// Key order 0 then 1 matches PRIMARY KEY (MeetingId, FileId), so one FileId may appear in
        /// several meetings but only once per meeting.
        /// </summary>
        [Key, Column(Order = 0)]
        public string MeetingId             { get; set; }
        [Key, Column(Order = 1)]
        public string FileId                { get; set; }
        public string Name                  { get; set; }
        /// <summary>
        /// Spelled as the table column is, since the property maps to it by name.
        /// </summary>
        public int    Lenght                { get; set; }
        public int    FileType              { get; set; }
        public string CreationDate          { get; set; }
        public string CustomData            { get; set; }
        public string DeviceUniqueId        { get; set; }
    }
}
