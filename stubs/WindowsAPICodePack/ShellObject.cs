// Stand-in for the Windows API Code Pack's ShellObject, ShellFile and ShellThumbnail (not served): what
// 001_DravoVo's file list uses. A picture's thumbnail is the picture itself, decoded at thumbnail size; any other
// file, and a folder, shows the icon that Windows' shell gives it.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public class ShellObject : IDisposable
    {
        internal ShellObject(string parsingName)
        {
            ParsingName = parsingName;
        }

        /// <summary>The full path of the file or folder.</summary>
        public string ParsingName { get; }

        public ShellThumbnail Thumbnail => new ShellThumbnail(ParsingName);

        /// <summary>A file or a folder, by its full path.</summary>
        public static ShellObject FromParsingName(string parsingName)
        {
            if (File.Exists(parsingName))
                return new ShellFile(parsingName);
            if (Directory.Exists(parsingName))
                return new ShellObject(parsingName);
            throw new FileNotFoundException("No file or folder at this path.", parsingName);
        }

        public void Dispose()
        {
        }
    }

    public class ShellFile : ShellObject
    {
        internal ShellFile(string path) : base(path)
        {
        }

        public static ShellFile FromFilePath(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("No file at this path.", path);
            return new ShellFile(Path.GetFullPath(path));
        }
    }

    public class ShellThumbnail
    {
        private const int LargeSize = 96;
        private readonly string path;

        internal ShellThumbnail(string path)
        {
            this.path = path;
        }

        /// <summary>The thumbnail at most 96 pixels on its longer side (the icon at the shell's large size).</summary>
        public BitmapSource LargeBitmapSource => FromPicture() ?? FromShellIcon();

        private BitmapSource FromPicture()
        {
            if (Directory.Exists(path))
                return null;
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
                    var scale = Math.Min(1, (double)LargeSize / Math.Max(frame.PixelWidth, frame.PixelHeight));
                    var thumbnail = new TransformedBitmap(frame, new System.Windows.Media.ScaleTransform(scale, scale));
                    thumbnail.Freeze();
                    return thumbnail;
                }
            }
            catch (NotSupportedException)
            {
                // Not a picture format that WPF decodes.
                return null;
            }
            catch (FileFormatException)
            {
                return null;
            }
        }

        private BitmapSource FromShellIcon()
        {
            var info = new FileInfoRecord();
            if (SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf(info), GetIcon | LargeIcon) == IntPtr.Zero || info.Icon == IntPtr.Zero)
                return null;
            try
            {
                var icon = Imaging.CreateBitmapSourceFromHIcon(info.Icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                icon.Freeze();
                return icon;
            }
            finally
            {
                DestroyIcon(info.Icon);
            }
        }

        private const uint GetIcon = 0x100, LargeIcon = 0x0;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FileInfoRecord
        {
            public IntPtr Icon;
            public int IconIndex;
            public uint Attributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string DisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string TypeName;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string path, uint attributes, ref FileInfoRecord info, uint size, uint flags);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr icon);
    }
}
