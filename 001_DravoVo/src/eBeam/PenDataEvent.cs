/*
 * Event arguments carrying one PenRec record, exposed through the pen_rec property.
 */
using System;

namespace eBeam
{
    public class PenDataEvent : EventArgs
    {
        private PenRec _pen_rec;

        public PenRec pen_rec
        {
            get { return _pen_rec; }
            set { _pen_rec = value; }
        }
    }
}
