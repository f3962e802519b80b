/*
 * Holds one subscription's limits and feature switches as plain settable properties with no checks
 * of its own, so any range or flag-to-quota rule is up to the code that fills or reads it.
 */
using System;

namespace SOLRITRA.Core.Entities
{
    /// <summary>
    /// User subscription to the on-premise service
    /// </summary>
    public class SubscriptionInfo
    {
        /// <summary>
        /// Left unassigned, this stays Guid.Empty.
        /// </summary>
        public Guid SubscriptionId { get; set; }

        public string Description { get; set; }

        public int MeetingMaxConcurrentUsers { get; set; }

        public int MeetingMaxWriterUser { get; set; }

        public int MeetingsMaxItems { get; set; }

        public int MeetingsStorageQuota { get; set; }

        public int MeetingFileUploadQuota { get; set; }

        public bool MeetingChatEnabled { get; set; }

        public bool MagocastEnabled { get; set; }

        /// <summary>
        /// This is the only nullable quota, so null is distinct from 0; the other int quotas read
        /// as 0 and the flags as false when unset.
        /// </summary>
        public int? MagocastQuota { get; set; }

        public bool BingSearchEnabled { get; set; }

        public int BingSearchDailyQuota { get; set; }

        public bool WebinarEnabled { get; set; }

        public int WebinarMaxUsers { get; set; }

        public bool GlobalChatEnabled { get; set; }

        public bool GlobalChatFileShareEnabled { get; set; }

        public int GlobalChatMaxFileLength { get; set; }

        public bool GlobalChatStyleEnabled { get; set; }

        public int GlobalChatMaxUserToGroup { get; set; }

        public bool MagicToolsEnabled { get; set; }

        public bool MyScriptEnabled { get; set; }

        public bool WebConferenceEnabled { get; set; }

        public bool PodEnabled { get; set; }

        public bool RecordingEnabled { get; set; }

        public bool GuestEnabled { get; set; }
    }
}
