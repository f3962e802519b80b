/*
 * Holds the name and email address of the person who organizes a meeting, as two plain settable
 * properties with no checks.
 */
using System;

namespace DravoVo.Utils
{
    public class MeetingOrganizer
    {
        private String _fullName;
        private String _email;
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
    }
}
