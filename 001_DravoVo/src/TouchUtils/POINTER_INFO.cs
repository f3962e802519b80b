using System;
using DravoVo.Utils;

namespace DravoVo.TouchUtils
{
  /// <summary>
  /// Field order sets the marshaled layout and must match the Win32 POINTER_INFO.
  /// </summary>
  public struct POINTER_INFO
  {
    public POINTER_INPUT_TYPE pointerType;
    public int PointerID;
    public uint FrameID;
    public POINTER_FLAGS PointerFlags;
    public IntPtr SourceDevice;
    public IntPtr WindowTarget;
    public POINT PtPixelLocation;
    public POINT PtHimetricLocation;
    public POINT PtPixelLocationRaw;
    public POINT PtHimetricLocationRaw;
    public uint Time;
    public uint HistoryCount;
    public int InputData;
    public VIRTUAL_KEY_STATES KeyStates;
    public ulong PerformanceCount;
    public int ButtonChangeType;
  }

  /// <summary>
  /// The visual feedback that touch injection shows (Win32 TOUCH_FEEDBACK_*).
  /// </summary>
  public enum TOUCH_FEEDBACK_MODE
  {
    DEFAULT = 0x1,
    INDIRECT = 0x2,
    NONE = 0x3
  }
}
