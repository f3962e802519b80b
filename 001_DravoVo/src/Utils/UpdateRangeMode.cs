/*
 * Bit flags for which changes apply; All combines Insert, Update and Delete into 7.
 */
namespace DravoVo.Utils
{
    using System;

    [Flags]
    public enum UpdateRangeMode
    {
        Insert = 0x0001,
        Update = 0x0002,
        Delete = 0x0004,
        All = Insert | Update | Delete
    }
}
