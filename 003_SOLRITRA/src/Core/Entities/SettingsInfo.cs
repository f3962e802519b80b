namespace SOLRITRA.Core.Entities
{
    /// <summary>
    /// Contain all on-premise server settings, managed and penetrated from cloud.
    /// </summary>
    public class SettingsInfo
    {
        /// <summary>
        /// Each address is null until assigned, so check before building links from it.
        /// </summary>
        public string WebConferenceJoinUrl { get; set; }

        public string MagoCastServerUrl { get; set; }

        public string WebAppServerUrl { get; set; }
    }
}
