/*
 * Event arguments carrying a single eBeamConnectionStatus value, readable and writable through the
 * status property.
 */
using System;

namespace eBeam
{
    public class PenConnectionEvent : EventArgs
    {
        private eBeamConnectionStatus _status;

        public eBeamConnectionStatus status
        {
            get { return _status; }
            set
            {
                _status = value;
            }
        }
    }
}
