/*
 * Observable meeting participant whose identity is a fixed id and whose permissions come from role
 * names; bindings learn of changes only through RaiseUserChanged.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using DravoVo.Utils;
using Newtonsoft.Json;


namespace DravoVo
{
    public class MeetingUser : ObservableObject
    {
        public string UserUniqueId { get; private set; }
        public string UserNickname { get; set; }
        public List<string> Roles { get; set; }

        /// <summary>
        /// Role names match case-insensitively; a null Roles list makes both flags false, and a
        /// moderator is always a writer.
        /// </summary>
        public bool IsModerator => Roles?.Contains("Moderator", StringComparer.OrdinalIgnoreCase) == true;
        public bool IsWriter => IsModerator || Roles?.Contains("Writer", StringComparer.OrdinalIgnoreCase) == true;

        /// <summary>
        /// These auto-properties raise no notifications, so call this after changing Roles or
        /// UserNickname, including edits inside the list.
        /// </summary>
        public void RaiseUserChanged()
        {
            OnPropertyChanged(nameof(Roles));
            OnPropertyChanged(nameof(IsModerator));
            OnPropertyChanged(nameof(UserNickname));
            OnPropertyChanged(nameof(IsWriter));
        }

        /// <summary>
        /// Newtonsoft.Json builds users through this constructor because UserUniqueId has a private
        /// setter.
        /// </summary>
        [JsonConstructor]
        public MeetingUser(string userUniqueId)
        {
            UserUniqueId = userUniqueId;
        }

        public override bool Equals(object obj)
        {
            if (obj is null || GetType() != obj.GetType())
            {
                return false;
            }

            var user = (MeetingUser)obj;

            // Users are equal when their hash codes match, so equality follows the id-based key in
            // GetHashCode.
            return GetHashCode() == user.GetHashCode();
        }

        public override int GetHashCode()
            => $"{nameof(UserUniqueId)}:{{0}}".FormatWith(UserUniqueId).ToLower().GetHashCode();
    }
}
