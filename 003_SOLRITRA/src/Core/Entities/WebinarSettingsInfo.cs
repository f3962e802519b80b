/*
 * Carries a webinar's settings: a mode string, flags for chat, audio, video and
 * question-and-answer, and a lock flag. All of them are plain settable properties, and the flags
 * are false until set.
 */
namespace SOLRITRA.Core.Entities
{
    public class WebinarSettingsInfo
    {
        public string WebinarMode
        {
            get;
            set;
        }
        public bool ChatEnabled
        {
            get;
            set;
        }
        public bool AudioEnabled
        {
            get;
            set;
        }
        public bool VideoEnabled
        {
            get;
            set;
        }
        public bool QuestionAnswerEnabled
        {
            get;
            set;
        }
        public bool Locked
        {
            get;set;
        }
    }
}
