/*
 * Bundles a user's identity, contact fields, roles and dates with their subscription, server
 * settings and DocuSign details.
 */
using System;
using System.Collections.Generic;

namespace SOLRITRA.Core.Entities
{
    /// <summary>
    /// User model that contain user profile information.
    /// </summary>
    public class UserProfile
    {
        public UserProfile()
        {
            // This is local time with the machine's offset; an object initializer or later
            // assignment replaces it.
            UpdateDate = DateTimeOffset.Now;
        }

        public string UserId { get; set; }

        public string UserName { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Email { get; set; }

        public string City { get; set; }

        public bool VisibleForSearch { get; set; }

        /// <summary>
        /// The constructor does not create this list, so it stays null until assigned, as do the
        /// last three members.
        /// </summary>
        public List<string> Roles { get; set; }

        public DateTimeOffset UpdateDate { get; set; }

        public DateTimeOffset? AvatarDate { get; set; }

        public SubscriptionInfo Subscription { get; set; }

        public SettingsInfo SettingsInfo { get; set; }

        public DocuSignUserInfo DocuSignUserInfo { get; set; }
    }
}
