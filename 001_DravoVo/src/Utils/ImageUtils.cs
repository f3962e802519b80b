using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DravoVo.Utils
{
    /// <summary>
    /// Reading images from files, web addresses and bytes, sizing them, and rendering elements and
    /// plain colours to bitmaps.
    /// </summary>
    public static class ImageUtils
    {
        private static readonly HttpClient httpClient = new HttpClient();

        /// <summary>
        /// The size fitted into target, keeping its proportions; a size already smaller than target
        /// is enlarged only when canEnlarge is set.
        /// </summary>
        public static Size TransformSize(Size size, Size target, bool canEnlarge)
        {
            if (size.IsEmpty || size.Width <= 0 || size.Height <= 0 || target.IsEmpty || target.Width <= 0 || target.Height <= 0)
                return size;

            var scale = Math.Min(target.Width / size.Width, target.Height / size.Height);
            if (scale > 1 && !canEnlarge)
                scale = 1;

            return new Size(size.Width * scale, size.Height * scale);
        }

        /// <summary>
        /// A bitmap of one colour.
        /// </summary>
        public static BitmapSource CreateBitmap(int width, int height, Color color)
        {
            var pixels = new uint[Math.Max(1, width) * Math.Max(1, height)];
            var argb = ((uint)color.A << 24) | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = argb;

            var bitmap = BitmapSource.Create(Math.Max(1, width), Math.Max(1, height), 96, 96, PixelFormats.Bgra32, null, pixels, Math.Max(1, width) * 4);
            bitmap.Freeze();
            return bitmap;
        }

        public static BitmapSource CreateEmtpyBitmapSource(int width, int height, Color color) => CreateBitmap(width, height, color);

        public static BitmapSource GetColorTexture(int width, int height, Color color) => CreateBitmap(width, height, color);

        /// <summary>
        /// The bitmap encoded as PNG.
        /// </summary>
        public static byte[] BitmapSourceToByte(BitmapSource source)
        {
            if (source == null)
                return null;

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// The element as it shows now, rendered at scale and encoded as PNG.
        /// </summary>
        public static byte[] GetPngImage(FrameworkElement element, double scale = 1.0)
        {
            var width = Math.Max(1, (int)Math.Ceiling(element.ActualWidth * scale));
            var height = Math.Max(1, (int)Math.Ceiling(element.ActualHeight * scale));
            var bitmap = new RenderTargetBitmap(width, height, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
                context.DrawRectangle(new VisualBrush(element), null, new Rect(0, 0, element.ActualWidth, element.ActualHeight));
            bitmap.Render(visual);
            return BitmapSourceToByte(bitmap);
        }

        /// <summary>
        /// The bytes at the address: a file, a resource of the program (pack://) or a web address.
        /// </summary>
        public static byte[] GetByteFromUri(Uri uri, CancellationToken token = default)
        {
            return GetByteFromUriAsync(uri, token).GetAwaiter().GetResult();
        }

        public static async Task<byte[]> GetByteFromUriAsync(Uri uri, CancellationToken token = default)
        {
            if (uri == null)
                return null;

            if (uri.IsFile)
            {
                using (var file = File.OpenRead(uri.LocalPath))
                using (var memory = new MemoryStream())
                {
                    await file.CopyToAsync(memory, 81920, token).ConfigureAwait(false);
                    return memory.ToArray();
                }
            }

            if (uri.Scheme == "pack")
            {
                using (var resource = Application.GetResourceStream(uri).Stream)
                using (var memory = new MemoryStream())
                {
                    resource.CopyTo(memory);
                    return memory.ToArray();
                }
            }

            using (var response = await httpClient.GetAsync(uri, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The image decoded from the bytes, to decodeSize when one is given: both sides when
        /// stretch is set, else only the side that limits, so it keeps its proportions.
        /// </summary>
        public static BitmapImage GetBitmapImageFromByte(byte[] data, Size decodeSize = default, CancellationToken token = default, bool stretch = false, bool ignoreCache = false)
        {
            if (data == null || data.Length == 0 || token.IsCancellationRequested)
                return null;

            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            if (ignoreCache)
                image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            if (decodeSize.Width > 0 && decodeSize.Height > 0)
            {
                if (stretch)
                {
                    image.DecodePixelWidth = (int)decodeSize.Width;
                    image.DecodePixelHeight = (int)decodeSize.Height;
                }
                else
                {
                    var size = GetImageSize(data);
                    if (size.Width / decodeSize.Width >= size.Height / decodeSize.Height)
                        image.DecodePixelWidth = (int)decodeSize.Width;
                    else
                        image.DecodePixelHeight = (int)decodeSize.Height;
                }
            }
            image.StreamSource = new MemoryStream(data);
            image.EndInit();
            image.Freeze();
            return image;
        }

        public static BitmapImage GetBitmapImageFromUri(Uri uri, Size decodeSize = default, CancellationToken token = default, bool stretch = false, bool ignoreCache = false)
        {
            return GetBitmapImageFromByte(GetByteFromUri(uri, token), decodeSize, token, stretch, ignoreCache);
        }

        public static async Task<BitmapImage> GetBitmapImageFromUriAsync(Uri uri, Size decodeSize = default, CancellationToken token = default, bool stretch = false, bool ignoreCache = false)
        {
            var data = await GetByteFromUriAsync(uri, token).ConfigureAwait(false);
            return await Task.Run(() => GetBitmapImageFromByte(data, decodeSize, token, stretch, ignoreCache), token).ConfigureAwait(false);
        }

        /// <summary>
        /// The image's size in pixels, read from its header.
        /// </summary>
        public static Size GetImageSizeFromUri(Uri uri)
        {
            return GetImageSize(GetByteFromUri(uri));
        }

        /// <summary>
        /// The image's size in pixels; with withExifRotation, as it shows once turned upright.
        /// </summary>
        public static async Task<Size> GetImageSizeFromUriAsync(Uri uri, CancellationToken token = default, bool withExifRotation = false)
        {
            var data = await GetByteFromUriAsync(uri, token).ConfigureAwait(false);
            var size = GetImageSize(data);
            var rotation = withExifRotation ? GetExifRotation(data) : 0;
            return rotation == 90 || rotation == 270 ? new Size(size.Height, size.Width) : size;
        }

        /// <summary>
        /// How far the camera turned the picture, from its EXIF orientation: 0, 90, 180 or 270.
        /// </summary>
        public static async Task<int> GetImageExifRotationFromUriAsync(Uri uri, CancellationToken token = default)
        {
            return GetExifRotation(await GetByteFromUriAsync(uri, token).ConfigureAwait(false));
        }

        private static Size GetImageSize(byte[] data)
        {
            var frame = BitmapDecoder.Create(new MemoryStream(data), BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
            return new Size(frame.PixelWidth, frame.PixelHeight);
        }

        private static int GetExifRotation(byte[] data)
        {
            try
            {
                var frame = BitmapDecoder.Create(new MemoryStream(data), BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
                var orientation = (frame.Metadata as BitmapMetadata)?.GetQuery("System.Photo.Orientation");
                switch (Convert.ToInt32(orientation))
                {
                    case 3: return 180;
                    case 6: return 90;
                    case 8: return 270;
                    default: return 0;
                }
            }
            catch
            {
                return 0;
            }
        }
    }
}
