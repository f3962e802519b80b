/*
 * Imports two user32 functions for synthesizing touch input. InitializeTouchInjection must succeed
 * before InjectTouchInput sends an array of count touch contacts.
 */
namespace DravoVo.TouchUtils
{
    using DravoVo.Utils;
    using System.Runtime.InteropServices;
    using System.Windows.Interop;

    public static class PointerWMHelper
    {
        [DllImport("user32.dll")]
        internal static extern bool InitializeTouchInjection(uint maxCount, TOUCH_FEEDBACK_MODE feedbackMode);

        [DllImport("user32.dll")]
        internal static extern bool InjectTouchInput(uint count, POINTER_TOUCH_INFO[] contacts);
    }
}
