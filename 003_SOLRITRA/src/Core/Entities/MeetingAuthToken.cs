/*
 * Carries an issued token with its user, server URL and expiry time.
 */
using System;

namespace SOLRITRA.Core.Entities
{
    public class MeetingAuthToken
    {
        public MeetingUser User { get; set; }
        public string Token { get; set; }
        public string MeetingServerUrl { get; set; }
        public DateTimeOffset ExpirationDate { get; set; }
    }
}
