/*
 * Holds one planned meeting's details for display and JSON serialization, where several string and
 * count properties raise change notifications only when their value actually changes. Server URL
 * data is shared by two property names over one backing field. Participant text, running or
 * upcoming status and the meeting provider are computed on each read from Participants, Scheduled
 * and JoinOnlineType, and none of them raises its own change notification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using Newtonsoft.Json;

namespace DravoVo.Utils
{
    public class PlannedMeeting : ObservableObject
    {
        private string _SourceId = null;
        public string SourceId
        {
            get { return _SourceId; }
            set { if (_SourceId != value) { _SourceId = value; OnPropertyChanged("SourceId"); } }
        }
        /// <summary>
        /// Backs both AuthorizationServerUrl and ServerUrl, so either setter raises both property
        /// names and bindings on either name refresh whichever one is assigned.
        /// </summary>
        private string _ServerUrl = null;
        public string AuthorizationServerUrl
        {
            get { return _ServerUrl; }
            set { if (_ServerUrl != value) { _ServerUrl = value; OnPropertyChanged("ServerUrl"); OnPropertyChanged("AuthorizationServerUrl"); } }
        }
        public string ServerUrl
        {
            get { return _ServerUrl; }
            set { if (_ServerUrl != value) { _ServerUrl = value; OnPropertyChanged("ServerUrl"); OnPropertyChanged("AuthorizationServerUrl"); } }
        }

        /// <summary>
        /// Serialized under the JSON name MeetingId and left as Guid.Empty until set, as a plain
        /// auto-property with no change notification.
        /// </summary>
        [JsonProperty("MeetingId")]
        public Guid Id { get; set; } = Guid.Empty;

        private string _ShortId = null;
        public string ShortId
        {
            get { return _ShortId; }
            set { if (_ShortId != value) { _ShortId = value; OnPropertyChanged("ShortId"); } }
        }

        private string _ModeratorPin = null;
        public string ModeratorPin
        {
            get { return _ModeratorPin; }
            set { if (_ModeratorPin != value) { _ModeratorPin = value; OnPropertyChanged("ModeratorPin"); } }
        }

        private string _ClientPin = null;
        public string ClientPin
        {
            get { return _ClientPin; }
            set { if (_ClientPin != value) { _ClientPin = value; OnPropertyChanged("ClientPin"); } }
        }

        private string _SharedLink = null;
        public string SharedLink
        {
            get { return _SharedLink; }
            set { if (_SharedLink != value) { _SharedLink = value; OnPropertyChanged("SharedLink"); } }
        }

        /// <summary>
        /// The nullable comparison treats null against null as equal, so assigning null twice
        /// raises only one notification.
        /// </summary>
        private int? _DocumentsCount = null;
        public int? DocumentsCount
        {
            get { return _DocumentsCount; }
            set { if (_DocumentsCount != value) { _DocumentsCount = value; OnPropertyChanged("DocumentsCount"); } }
        }

        /// <summary>
        /// Unlike the properties above, the setter assigns without comparing and raises no change
        /// notification.
        /// </summary>
        private DateTimeOffset? updateTimeStamp = null;
        public DateTimeOffset? UpdateTimeStamp
        {
            get { return updateTimeStamp; }

            set { updateTimeStamp = value; }
        }

        public MeetingOrganizer Organizer
        {
            get; set;
        }

        public List<MeetingParticipant> Participants
        {
            get; set;
        }

        public string Subject
        {
            get; set;
        }

        public string JoinOnlineMeetingUrl
        {
            get; set;
        }


        public string JoinOnlineType
        {
            get; set;
        }

        public bool UniquePin
        {
            get; set;
        }


        /// <summary>
        /// Required names come first, then optional names in parentheses, each group sorted
        /// separately. For example, required Bo and Al with optional Di and Cy give "Al, Bo,
        /// (Cy,Di)". With only optional names the result is "(Cy,Di)", and a null or empty list
        /// gives an empty string.
        /// </summary>
        public string ParticipantsText
        {
            get
            {
                if (Participants != null && Participants.Count > 0)
                {
                    var participantNames = Participants.Where(p => p.IsOptional == false).Select(p => p.FullNameOrName).OrderBy(p => p).ToList();
                    var optionalParticipantNames = Participants.Where(p => p.IsOptional == true).Select(p => p.FullNameOrName).OrderBy(p => p).ToList();


                    // The ", " between the two groups appears only when both groups are non-empty,
                    // and names inside the parentheses are joined by a comma with no space.
                    string returnstr = string.Join(", ", participantNames) + (participantNames.Count > 0 && optionalParticipantNames.Count > 0 ? ", " : "") + (optionalParticipantNames.Count > 0 ? "(" + string.Join(",", optionalParticipantNames) + ")" : "");
                    return returnstr;
                }
                else
                    return string.Empty;
            }
        }

        public MeetingScheduled Scheduled
        {
            get; set;
        }

        /// <summary>
        /// The booking (or free slot) in progress now: started, and not ended; one without an end
        /// runs on.
        /// </summary>
        [JsonIgnore]
        public bool IsRunning =>
            Scheduled != null && Scheduled.Start <= DateTimeOffset.Now && (Scheduled.End == null || Scheduled.End > DateTimeOffset.Now);

        /// <summary>
        /// A booking (or free slot) that starts later.
        /// </summary>
        [JsonIgnore]
        public bool IsUpcoming => Scheduled != null && Scheduled.Start > DateTimeOffset.Now;


        /// <summary>
        /// Maps JoinOnlineType by exact, case-sensitive text, so a value differing only in case or
        /// spacing falls to DefaultMeeting.
        /// </summary>
        public MeetingProvider MeetingProvider
        {
            get
            {
                // This starting value is always replaced, since the default branch of the switch
                // also assigns DefaultMeeting.
                MeetingProvider meetingProvider = MeetingProvider.DefaultMeeting;
                var meetingType = JoinOnlineType;
                switch (meetingType)
                {
                    case "Cisco WebEx":
                        meetingProvider = MeetingProvider.Webex;
                        break;
                    case "Skype for Business":
                        meetingProvider = MeetingProvider.Skype;
                        break;
                    case "Google Meet":
                        meetingProvider = MeetingProvider.Meet;
                        break;
                    case "Join Me":
                        meetingProvider = MeetingProvider.JoinMe;
                        break;
                    case "Microsoft Teams":
                        meetingProvider = MeetingProvider.Teams;
                        break;
                    case "Lifesize":
                        meetingProvider = MeetingProvider.LifeSize;
                        break;
                    case "InFocus ConX":
                        meetingProvider = MeetingProvider.ConX;
                        break;
                    case "Smart Shell":
                        meetingProvider = MeetingProvider.SmartShell;
                        break;
                    case "Zoom":
                        meetingProvider = MeetingProvider.Zoom;
                        break;
                    case "GoToMeeting":
                        meetingProvider = MeetingProvider.GoToMeeting;
                        break;
                    case "Others":
                        meetingProvider = MeetingProvider.Others;
                        break;
                    // A null JoinOnlineType lands here as well, because a switch on a null string
                    // matches none of the case labels.
                    default: meetingProvider = MeetingProvider.DefaultMeeting; break;
                }

                return meetingProvider;
            }
        }

    }
}
