namespace SOLRITRA.Core.Common
{
    public enum TelemetryKeys
    {
        SYS_MEETING_HEARTBEAT = 10,
        SYS_CHAT_HEARTBEAT = 20,
        /// <summary>
        /// Each key adds 10, so CON_END is 110 and ADD_FILE 120, on up to LongTrackingTaskElapsed at 180.
        /// </summary>
        CON_START = 100,
        CON_END = CON_START + 10,
        ADD_FILE = CON_END + 10,
        GET_FILE = ADD_FILE + 10,
        USR_NEW_MEETING = GET_FILE + 10,
        USR_DEL_MEETING = USR_NEW_MEETING + 10,
        USR_LOGIN = USR_DEL_MEETING + 10,
        USR_TOK_GEN = USR_LOGIN + 10,
        LongTrackingTaskElapsed = USR_TOK_GEN + 10,
        /// <summary>
        /// The names that the controllers and the hub give to the keys above.
        /// </summary>
        REQUEST_FILE = GET_FILE,
        MeetingGetFile = GET_FILE,
        MeetingHubConnectionDetail = CON_START
    }
}
