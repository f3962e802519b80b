/*
 * Constant names for the site and its global chat.
 */
namespace SOLRITRA.Core
{
    public class SiteProvider
    {
        public const string Site = "Site";

        public const string GlobalChat = "GlobalChat";
    }
}
