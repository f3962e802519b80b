/*
 * Role name strings used for site authorization. Being const, their values are compiled into every
 * caller, so changing a value requires rebuilding all assemblies that use it.
 */
namespace SOLRITRA.Core
{
    public class SiteRoles
    {
        public const string SuperAdministrator = "Super Administrator";

        public const string UsersManager = "Users Manager";

        public const string SettingsManager = "Settings Manager";

        public const string MyMeetingsManager = "My Meetings Manager";

        public const string ApiDocumentsManager = "Api Documents Manager";

        public const string LogsManager = "Logs Manager";

        public const string SubscriptionsManager = "Subscriptions Manager";

        /// <summary>
        /// The value does not follow the pattern of the constant's name; checks compare against the
        /// value as written.
        /// </summary>
        public const string MyScriptManager = "Plugin MyScript MyScript";

        public const string GlobalChatManager = "Global Chat Manager";

        public const string ServiceManager = "Service Manager";
    }
}
