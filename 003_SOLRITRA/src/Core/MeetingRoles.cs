/*
 * Holds the role name strings: Moderator, Hub and Writer.
 */
namespace SOLRITRA.Core
{
    public static class MeetingRoles
    {
        public const string Moderator = "Moderator";
        public const string Hub = "Hub";
        public const string Writer = "Writer";
    }
}
