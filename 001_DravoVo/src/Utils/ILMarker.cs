/*
 * Contract for a connected marker or pen sensor: find a device id, connect, then receive button
 * presses, position data, disconnects and log messages through events until Dispose.
 */
namespace DravoVo.Utils
{
    using System;

    public interface ILMarker
    {
        event EventHandler<ILButtonType> ButtonEvent;
        event EventHandler Disconnected;
        event EventHandler<ILMarkerData> DataChanged;
        event EventHandler<Tuple<string, LogType>> LogMessage;

        ILSensorType SensorType { get; }

        string FindDevice(string defaultDeviceId);

        void Connect(string deviceId);

        void Dispose();
    }

    /// <summary>
    /// One sample from the sensor: X and Y position, P, and raw pen status and timing codes as
    /// plain ints.
    /// </summary>
    public struct ILMarkerData
    {
        public int X;
        public int Y;
        public int P;
        public int PenStatus;
        public int PenTiming;
    }

    /// <summary>
    /// The explicit codes are not contiguous, so an integer cast to this type may match no named
    /// member.
    /// </summary>
    public enum ILMarkerType
    {
        RED       = 0x51,
        GREEN     = 0x52,
        YELLOW    = 0x53,
        BLUE      = 0x54,
        PURPLE    = 0x56,
        BLACK     = 0x58,
        ERASER_CAP= 0x59,
        BIG_ERASER= 0x5C,
        BIG_ERASER2= 0x50
    }

    /// <summary>
    /// Numbering starts at 1, so a default 0 status matches no member.
    /// </summary>
    public enum ILPenStatus
    {
        PEN_DOWN        = 1,
        PEN_MOVE        = 2,
        PEN_UP          = 3,
        PEN_HOVER       = 4,
        PEN_HOVER_DOWN  = 5,
        PEN_HOVER_MOVE  = 6
    }

    public enum ILButtonType
    {
        NewPage = 0,
    }

    public enum ILSensorType
    {
        MARKER_DONGLE = 0,
        MARKER_BLE = 1,
        PEN_BLE = 2,
    }
}
