namespace SOLRITRA.Core.Entities
{
    /// <summary>
    /// Links a meeting file to the device that created it.
    /// </summary>
    public class MeetingFileServerInfo : FileServerInfoBase
    {
        /// <summary>
        /// Gets or sets the device unique id that created this file.
        /// </summary>
        public string DeviceUniqueId { get; set; }
    }
}
