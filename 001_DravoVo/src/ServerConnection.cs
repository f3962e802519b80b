namespace DravoVo
{
    public class ServerConnection
    {
        /// <summary>
        /// Gets or sets the base URL of the server.
        /// </summary>
        public string ServerUrl { get; set; }
        public string MeetingId { get; set; }
        public string PIN { get; set; }
        public string ModeratorPIN { get; set; }
    }
}
