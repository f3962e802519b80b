/*
 * Plain data holders for meeting add-on settings, chat history, chat users and messages, and a
 * cast session descriptor, with no logic beyond two constructors that set defaults. A meeting's
 * chat history holds message-info objects, and each of those is a chat message extended with the
 * sending meeting user.
 */
using System;
using System.Collections.Generic;

namespace SOLRITRA.Core.Entities
{
    public class MeetingAddons
    {
        public bool WebConferenceEnabled { get; set; }
        public bool MagoCastEnabled { get; set; }
        public bool ChatEnabled { get; set; }
        public bool WebinarEnabled { get; set; }
        public bool TeamsBotEnabled { get; set; }
        public string TeamsChannelName { get; set; }
        public short Style { get; set; }
        /// <summary>
        /// This has no initializer, so it stays null until a caller assigns a list, unlike Messages
        /// in the chat history.
        /// </summary>
        public List<string> WriterUsersIds { get; set; }
        public int MaxWriters { get; set; }
    }


    public class MeetingChatHistory
    {
        public System.Guid MeetingId { get; set; }
        public List<MeetingChatMessageInfo> Messages { get; set; }
        public int FilteredRecords { get; set; }
        public int TotalRecords { get; set; }

        public MeetingChatHistory()
        {
            // The list starts empty so callers can add or enumerate messages without a null check.
            Messages = new List<MeetingChatMessageInfo>();
        }
    }

    public class ChatUser
    {
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string City { get; set; }
        public bool VisibleForSearch { get; set; }
        public DateTimeOffset UpdateDate { get; set; }
        public DateTimeOffset? AvatarDate { get; set; }

        public ChatUser()
        {
            // This is stamped with the local clock and its offset when the object is built, and
            // any later assignment overwrites it.
            UpdateDate = DateTimeOffset.Now;
        }

    }

    public class MeetingChatMessageInfo : ChatMessage
    {
        public MeetingUser User { get; set; }
    }

    public class ChatMessage
    {
        public System.Guid MessageId { get; set; }
        public string Message { get; set; }
        public ChatFile File { get; set; }
        public DateTimeOffset CreationDate { get; set; }
    }

    public class MagocastInfo
    {
        public string Identifier { get; set; }
        public string ServerUrl { get; set; }
        public string DeviceUniqueId { get; set; }
        /// <summary>
        /// This uses the WPF Size struct, so width and height are doubles.
        /// </summary>
        public System.Windows.Size Size { get; set; }
    }
}
