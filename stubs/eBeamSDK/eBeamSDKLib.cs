// Stand-in for the eBeam pen SDK's eBeamSDKLib (not served): the pen is a device that isn't here, so no pen is ever
// connected. Only what 001_DravoVo's PenBle calls is here. It shares namespace eBeam with the SDK's event and record
// types that 001_DravoVo/src/eBeam declares.
using System;

namespace eBeam
{
    public class eBeamSDKLib : IDisposable
    {
        /// <summary>The connected pen's model code (6 for a marker), or 0 while no pen is connected.</summary>
        public int GetModelCode() => 0;

        public void Dispose()
        {
        }
    }
}
