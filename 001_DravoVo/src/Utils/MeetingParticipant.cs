/*
 * Holds a meeting participant's name, email and optional flag, and derives two display strings
 * that fall back to the email when the name is null or empty.
 */
using System;

namespace DravoVo.Utils
{
    public class MeetingParticipant
    {
        private String _fullName;
        private String _email;
        private bool _isOptional = false;
        public String FullName
        {
            get { return _fullName; }
            set { _fullName = value; }
        }
        public String Email
        {
            get { return _email; }
            set { _email = value; }
        }
        public bool IsOptional
        {
            get { return _isOptional; }
            set { _isOptional = value; }
        }
        public String DisplayName 
        {
            get 
            {
                // The email is shown alone when the name is empty or equal to it, so "Ann" with
                // "a@x" gives "Ann (a@x)" but "a@x" with "a@x" gives just "a@x".
                if (string.IsNullOrEmpty(FullName) == false)
                    if (FullName != Email)
                        return FullName + " (" + Email + ")";
                return Email;
            }
        }
        public String FullNameOrName
        {
            get
            {
                if (string.IsNullOrEmpty(FullName) == false)
                    return FullName;
                return Email;
            }
        }

    }
}
