/*
 * Sequential layout of the native image information record: bitmap and mask handles, two unused
 * ints, and the image rectangle.
 */
namespace DravoVo.Utils
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Header file:  Commctrl.h
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct IMAGEINFO
    {
        public IntPtr hbmImage;
        public IntPtr hbmMask;
        public int Unused1;
        public int Unused2;
        public RECT rcImage;
    }
}
