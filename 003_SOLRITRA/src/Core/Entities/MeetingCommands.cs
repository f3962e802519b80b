/*
 * Holds the command name strings for removing one file or several files.
 */
namespace SOLRITRA.Core.Entities
{
    public static class MeetingCommands
    {
        public const string RemoveFile = "MeetingCommandsRemoveFile";
        public const string RemoveFiles = "MeetingCommandsRemoveFiles";
    }
}
