/*
 * Holds a meeting's webinar status, connection details and feature switches as a plain property
 * bag with no logic. Callers set and read each value directly, and nothing here checks that the
 * values agree.
 */
namespace SOLRITRA.Core.Entities
{
    public class MeetingWebinarInfo
    {
        public string WebinarId { get; set; }

        public bool IsStarted { get; set; }
       
        public bool IsStreamAvailable { get; set; }

        /// <summary>
        /// حالت وبینار
        /// </summary>
        public string WebinarMode{get;set;}

        public string WebinarIdentifier { get; set; }

        public string WebinarServerUrl { get; set; }

        public string SharedLink { get; set; }

        public bool ChatEnabled { get; set; }

        public bool AudioEnabled { get; set; }

        public bool VideoEnabled { get; set; }

        public bool QuestionAnswerEnabled { get; set; }

        public bool GuestDisabled { get; set; }
    }
}
