/*
 * Pairs a meeting id with the connecting user, both of which the identity turns into claims.
 */
using System;

namespace SOLRITRA.Core.Entities
{
    public class MeetingConnection
    {
        Guid _meetingGuid;
        public Guid MeetingId
        {
            get
            {
                return _meetingGuid;
            }
            set
            {
                _meetingGuid = value;
            }
        }
        public MeetingUser User { get; set; }
    }
}
