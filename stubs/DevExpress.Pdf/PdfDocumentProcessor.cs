// Stand-in for DevExpress' PdfDocumentProcessor (DevExpress is not served): it loads a PDF file,
// counts its pages and draws one page as a bitmap, handing the PDF work to the served Docnet.Core
// (PDFium). Only the members that SOLRITRA's controllers call.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Models;

namespace DevExpress.Pdf
{
    public class PdfDocumentProcessor : IDisposable
    {
        private byte[] data;

        /// <summary>
        /// The loaded document; null until LoadDocument.
        /// </summary>
        public PdfDocument Document { get; private set; }

        public void LoadDocument(string path)
        {
            data = File.ReadAllBytes(path);
            using (var reader = DocLib.Instance.GetDocReader(data, new PageDimensions(1, 1)))
                Document = new PdfDocument(reader.GetPageCount());
        }

        /// <summary>
        /// Draws the page (pageNumber counts from 1) on white, scaled so that its longer edge is
        /// largestEdgeLength pixels.
        /// </summary>
        public Bitmap CreateBitmap(int pageNumber, int largestEdgeLength)
        {
            if (pageNumber < 1 || Document == null || pageNumber > Document.Pages.Count)
                throw new ArgumentOutOfRangeException(nameof(pageNumber));

            using (var reader = DocLib.Instance.GetDocReader(data, new PageDimensions(largestEdgeLength, largestEdgeLength)))
            using (var page = reader.GetPageReader(pageNumber - 1))
            using (var drawn = new Bitmap(page.GetPageWidth(), page.GetPageHeight(), PixelFormat.Format32bppArgb))
            {
                var bits = drawn.LockBits(new Rectangle(0, 0, drawn.Width, drawn.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                var pixels = page.GetImage();
                Marshal.Copy(pixels, 0, bits.Scan0, Math.Min(pixels.Length, bits.Stride * drawn.Height));
                drawn.UnlockBits(bits);

                var bitmap = new Bitmap(drawn.Width, drawn.Height, PixelFormat.Format32bppArgb);
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.White);
                    graphics.DrawImage(drawn, 0, 0, drawn.Width, drawn.Height);
                }
                return bitmap;
            }
        }

        public void Dispose()
        {
            data = null;
            Document = null;
        }
    }

    public class PdfDocument
    {
        public PdfDocument(int pageCount)
        {
            Pages = Enumerable.Range(0, pageCount).Select(_ => new PdfPage()).ToList();
        }

        public IList<PdfPage> Pages { get; }
    }

    /// <summary>
    /// One page of the document.
    /// </summary>
    public class PdfPage
    {
    }
}
