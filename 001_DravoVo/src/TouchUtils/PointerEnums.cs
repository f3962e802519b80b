/*
 * Enumerations for pointer and touch input: pointer kinds, bit flags for touch data and key
 * states, and touch hardware models.
 */
namespace DravoVo.TouchUtils
{
    using System;
	using System.Windows.Interop;
	
	public enum PointerType
	{
		Unknown,
		Mouse,
		Touch,
		Pen,
		Eraser
	}

	[Flags]
	public enum TOUCH_FLAGS
	{
		NONE = 0x00000000 /* Default */
	}

	[Flags]
	public enum TOUCH_MASK
	{
		NONE = 0x00000000,
		CONTACTAREA = 0x00000001,
		ORIENTATION = 0x00000002,
		PRESSURE = 0x00000004
	}

	public enum TouchDeviceType
	{
		Standard,
		/// <summary>
		/// Smart6000 follows Unknown = -1, so it takes 0, the same value as Standard and Default;
		/// Smart7000 is 1 and SmartMX is 2.
		/// </summary>
		Default = Standard,
		Unknown = -1,
		Smart6000,
		Smart7000,
		SmartMX
	}

	[Flags]
	public enum VIRTUAL_KEY_STATES
	{
		NONE = 0x00000000,
		LBUTTON = 0x00000001,
		RBUTTON = 0x00000002,
		SHIFT = 0x00000004,
		CTRL = 0x00000008,
		MBUTTON = 0x00000010,
		XBUTTON1 = 0x00000020,
		XBUTTON2 = 0x00000040
	}
}
