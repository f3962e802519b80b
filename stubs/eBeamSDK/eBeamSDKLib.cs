// Stand-in for the eBeam pen SDK's eBeamSDKLib (not served): the pen is a device that isn't here, so no pen is ever
// connected. Only what 001_DravoVo's PenBle calls is here. It shares namespace eBeam with the SDK's event and record
// types that 001_DravoVo/src/eBeam declares; as those live in the program, the events here carry them as EventArgs.
using System;

namespace eBeam
{
    public class eBeamSDKLib : IDisposable
    {
        /// <summary>Raised with a PenConnectionEvent when the pen connects, starts or stops sending, or disconnects.</summary>
        public event EventHandler PenConnection;

        /// <summary>Raised with a PenConditionEvent: the pen's and station's condition (batteries).</summary>
        public event EventHandler PenCondition;

        /// <summary>Raised with a PenButtonEvent when a button of the pen is pressed.</summary>
        public event EventHandler PenButton;

        /// <summary>Raised with a PenDataEvent for each position the pen reports.</summary>
        public event EventHandler PenData;

        /// <summary>The connected pen's model code (6 for a marker), or 0 while no pen is connected.</summary>
        public int GetModelCode() => 0;

        /// <summary>Connects to the paired pen with this device id; false when it can't be reached, as always here.</summary>
        public bool Connect(string deviceId) => false;

        public void Dispose()
        {
            PenConnection = null;
            PenCondition = null;
            PenButton = null;
            PenData = null;
        }
    }
}
