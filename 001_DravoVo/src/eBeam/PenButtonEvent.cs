/*
 * Event arguments carrying a pen button status as a plain integer.
 */
using System;

namespace eBeam
{
    public class PenButtonEvent : EventArgs
    {
        private int _status;

        public int status
        {
            get { return _status; }
            set { _status = value; }
        }
    }
}
