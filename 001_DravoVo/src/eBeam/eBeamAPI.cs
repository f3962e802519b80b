/*
 * Interop types for a pen device: a packed pen sample record, handler delegates for connection,
 * condition, button and data events, condition fields, and connection status codes.
 */
namespace eBeam
{
    using System;

    using System.Runtime.InteropServices;

    /// <summary>
    /// Pack = 1 removes padding, so the short T is followed directly by P and the record is 30
    /// bytes: 4+4+2+4×5.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PenRec
    {
        public int X;
        public int Y;
        public short T;
        public int P;
        public int Func;
        public int ModelCode;
        public int PenStatus;
        public int PenTiming;
    }

    public delegate void PenConnectionEventHandler(object sender, PenConnectionEvent e);
    public delegate void PenConditonEventHandler(object sender, PenConditionEvent e);
    public delegate void PenButtonEventHandler(object sender, PenButtonEvent e);
    public delegate void PenDataEventHandler(object sender, PenDataEvent e);

    /// <summary>
    /// Raw condition fields as ints: model code, pen liveness, station and pen battery, and USB
    /// connection.
    /// </summary>
    public struct PENConditionData
    {
        public int modelCode;
        public int pen_alive;
        public int battery_station;
        public int battery_pen;
        public int usbConnect;
    }

    public enum eBeamConnectionStatus
    {
        PEN_DISCONNECT = 0,
        PEN_BLE_CONN = 1,
        PEN_DATA_READY = 2,
        PEN_DATA_STOP = 3
    }
}
