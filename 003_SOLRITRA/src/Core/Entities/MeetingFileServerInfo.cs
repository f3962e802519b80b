namespace SOLRITRA.Core.Entities
{
    /// <summary>
    /// Links a meeting file to the device that created it.
    /// </summary>
    public class MeetingFileServerInfo : FileServerInfoBase
    {
        public MeetingFileServerInfo()
        {
        }

        /// <summary>
        /// The info of a file known so far only by its name.
        /// </summary>
        public MeetingFileServerInfo(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Gets or sets the device unique id that created this file.
        /// </summary>
        public string DeviceUniqueId { get; set; }
    }
}
