/*
 * Managed declaration of the native image list COM interface, plus an icon-size enum whose values
 * are used as raw integers.
 */
namespace DravoVo.Utils
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The values are not in size order, so code must use the names and must not renumber them.
    /// </summary>
    public enum IconSizeEnum
    {
        SmallIcon16 = 1,
        MediumIcon32 = 0,
        LargeIcon48 = 2,
        ExtraLargeIcon = 4
    }

    /// <summary>
    /// IImageList interface
    /// The image list object defines the IImageList interface, derived from IUnknown.
    /// Header file:  Commctrl.h
    /// </summary>
    [Guid("46EB5926-582E-4017-9FDF-E8998DAA0950")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComImport()]
    public interface IImageList
    {
        /// <summary>
        /// COM calls methods by slot, so the order of these methods must match the native
        /// interface. PreserveSig makes each return its HRESULT as an int instead of throwing, so
        /// callers check for negative results.
        /// </summary>
        [PreserveSig]
        int Add(IntPtr hbmImage, IntPtr hbmMask, ref int pi);

        [PreserveSig]
        int ReplaceIcon(int i, IntPtr hicon, ref int pi);

        [PreserveSig]
        int SetOverlayImage(int iImage, int iOverlay);

        [PreserveSig]
        int Replace(int i, IntPtr hbmImage, IntPtr hbmMask);

        [PreserveSig]
        int AddMasked(IntPtr hbmImage, int crMask, ref int pi);

        [PreserveSig]
        int Draw(ref IMAGELISTDRAWPARAMS pimldp);

        [PreserveSig]
        int Remove(int i);

        /// <summary>
        /// On success, picon receives a new icon handle that the caller owns and must destroy.
        /// </summary>
        [PreserveSig]
        int GetIcon(int i, int flags, ref IntPtr picon);
    }
}
