namespace DravoVo.Utils
{
    /// <summary>
    /// What a marker report's timing field carries: the marker (its ILMarkerType code) while it
    /// draws, or that the pen went up or that its battery runs low; those two take codes that no
    /// marker type uses.
    /// </summary>
    public enum ILPenTiming
    {
        PEN_UP = 0x00,
        RED = ILMarkerType.RED,
        GREEN = ILMarkerType.GREEN,
        YELLOW = ILMarkerType.YELLOW,
        BLUE = ILMarkerType.BLUE,
        PURPLE = ILMarkerType.PURPLE,
        BLACK = ILMarkerType.BLACK,
        ERASER_CAP = ILMarkerType.ERASER_CAP,
        BIG_ERASER = ILMarkerType.BIG_ERASER,
        BIG_ERASER2 = ILMarkerType.BIG_ERASER2,
        LOW_BATTERY = 0xFF
    }
}
