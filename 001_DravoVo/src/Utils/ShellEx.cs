using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace DravoVo.Utils
{
    /// <summary>
    /// Icons of the Windows shell: a file type's icon, by its extension, and the folder icon, from
    /// the system image list of the given size.
    /// </summary>
    public static class ShellEx
    {
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x80;
        private const uint SHGFI_SYSICONINDEX = 0x4000;
        private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
        private const int ILD_TRANSPARENT = 0x1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        [DllImport("shell32.dll", EntryPoint = "#727")]
        private static extern int SHGetImageList(int iImageList, ref Guid riid, out IImageList ppv);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        public static BitmapSource GetFileIconFromExtension(string extension, IconSizeEnum size) => GetIcon(extension, FILE_ATTRIBUTE_NORMAL, size);

        public static BitmapSource GetFolderIcon(IconSizeEnum size) => GetIcon("folder", FILE_ATTRIBUTE_DIRECTORY, size);

        private static BitmapSource GetIcon(string path, uint attributes, IconSizeEnum size)
        {
            var info = new SHFILEINFO();
            SHGetFileInfo(path ?? string.Empty, attributes, ref info, (uint)Marshal.SizeOf(info), SHGFI_SYSICONINDEX | SHGFI_USEFILEATTRIBUTES);

            var iid = typeof(IImageList).GUID;
            if (SHGetImageList((int)size, ref iid, out IImageList list) != 0 || list == null)
                return null;

            var hIcon = IntPtr.Zero;
            list.GetIcon(info.iIcon, ILD_TRANSPARENT, ref hIcon);
            if (hIcon == IntPtr.Zero)
                return null;

            try
            {
                var icon = Imaging.CreateBitmapSourceFromHIcon(hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                icon.Freeze();
                return icon;
            }
            finally
            {
                DestroyIcon(hIcon);
            }
        }
    }

    /// <summary>
    /// How IImageList.Draw draws an image (commctrl.h).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct IMAGELISTDRAWPARAMS
    {
        public int cbSize;
        public IntPtr himl;
        public int i;
        public IntPtr hdcDst;
        public int x;
        public int y;
        public int cx;
        public int cy;
        public int xBitmap;
        public int yBitmap;
        public int rgbBk;
        public int rgbFg;
        public int fStyle;
        public int dwRop;
        public int fState;
        public int Frame;
        public int crEffect;
    }
}
