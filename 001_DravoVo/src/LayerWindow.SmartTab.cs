/*
 * Resets the window's position and dimensions with a negated helper result, and has KeepOnTop call
 * EnsureTop each time its event fires.
 */
using System;
using System.Runtime.CompilerServices;

namespace DravoVo
{
    public partial class LayerWindow : BaseWindow
    {
        #region Other Private Functions

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ResetWindowPosition()
        {
            ResetPositionAndDimensions(!D8R0cxQIjvs49M0siNC(A1dPnFqEmw3DJpfgGPq()));
        }


        #endregion



        [MethodImpl(MethodImplOptions.NoInlining)]
        private void KeepOnTop(object sender, EventArgs e)
        {
            EnsureTop();
        }
    }
}
