using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Docnet.Core;
using Docnet.Core.Models;

namespace DravoVo
{
    /// <summary>
    /// Renders a page of the last PDF source to a PNG file. The file name gives the page, one-based
    /// ("page3.png" is the third page); Quality is the resolution in dots per inch.
    /// </summary>
    public class PdfPagesImagesGenerator : ImagesGenerator
    {
        public int Quality { get; set; } = 150;

        public override bool Generate(string path, IProgress<ProgressStatus> progress = null, CancellationToken cancelToken = default(CancellationToken))
        {
            var source = Sources.LastOrDefault();
            var match = Regex.Match(Path.GetFileNameWithoutExtension(path) ?? "", @"(\d+)$");
            if (source == null || !File.Exists(source) || !match.Success || cancelToken.IsCancellationRequested)
                return false;

            var pageIndex = int.Parse(match.Groups[1].Value) - 1;
            using (var document = DocLib.Instance.GetDocReader(source, new PageDimensions(Math.Max(1, Quality) / 72d)))
            {
                if (pageIndex < 0 || pageIndex >= document.GetPageCount())
                    return false;

                using (var page = document.GetPageReader(pageIndex))
                {
                    int width = page.GetPageWidth(), height = page.GetPageHeight();
                    var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, page.GetImage(), width * 4);
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (var file = File.Create(path))
                        encoder.Save(file);
                }
            }

            return !cancelToken.IsCancellationRequested;
        }
    }
}
