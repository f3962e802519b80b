// Stand-in for Gma.QrCodeNet, which is not served: the members DravoVo calls, with the QR encoding
// handed on to ZXing.Net.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Gma.QrCodeNet.Encoding
{
    public enum ErrorCorrectionLevel { L, M, Q, H }

    /// <summary>
    /// The dark (true) and light modules of a QR code.
    /// </summary>
    public class BitMatrix
    {
        private readonly bool[,] modules;

        public BitMatrix(bool[,] modules) => this.modules = modules;

        public int Width => modules.GetLength(0);

        public int Height => modules.GetLength(1);

        public bool this[int x, int y] => modules[x, y];
    }

    public class QrCode
    {
        public QrCode(BitMatrix matrix) => Matrix = matrix;

        public BitMatrix Matrix { get; }
    }

    public class QrEncoder
    {
        private readonly ErrorCorrectionLevel level;

        public QrEncoder(ErrorCorrectionLevel level) => this.level = level;

        public QrCode Encode(string content)
        {
            var zxingLevel = level == ErrorCorrectionLevel.L ? ZXing.QrCode.Internal.ErrorCorrectionLevel.L
                : level == ErrorCorrectionLevel.M ? ZXing.QrCode.Internal.ErrorCorrectionLevel.M
                : level == ErrorCorrectionLevel.Q ? ZXing.QrCode.Internal.ErrorCorrectionLevel.Q
                : ZXing.QrCode.Internal.ErrorCorrectionLevel.H;
            var matrix = ZXing.QrCode.Internal.Encoder.encode(content, zxingLevel).Matrix;
            var modules = new bool[matrix.Width, matrix.Height];
            for (int x = 0; x < matrix.Width; x++)
                for (int y = 0; y < matrix.Height; y++)
                    modules[x, y] = matrix[x, y] == 1;
            return new QrCode(new BitMatrix(modules));
        }
    }
}

namespace Gma.QrCodeNet.Encoding.Windows.Render
{
    public enum QuietZoneModules { Zero = 0, Two = 2, Four = 4 }

    public class FixedModuleSize
    {
        public FixedModuleSize(int moduleSize, QuietZoneModules quietZone)
        {
            ModuleSize = moduleSize;
            QuietZone = quietZone;
        }

        public int ModuleSize { get; }

        public QuietZoneModules QuietZone { get; }
    }

    /// <summary>
    /// Draws a QR code, each module a square of the fixed size, inside its quiet zone.
    /// </summary>
    public class GraphicsRenderer
    {
        private readonly FixedModuleSize size;
        private readonly Brush dark;
        private readonly Brush light;

        public GraphicsRenderer(FixedModuleSize size, Brush darkBrush, Brush lightBrush)
        {
            this.size = size;
            dark = darkBrush;
            light = lightBrush;
        }

        public void WriteToStream(BitMatrix matrix, ImageFormat format, Stream stream)
        {
            var quiet = (int)size.QuietZone;
            var module = size.ModuleSize;
            using (var bitmap = new Bitmap((matrix.Width + 2 * quiet) * module, (matrix.Height + 2 * quiet) * module))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.FillRectangle(light, 0, 0, bitmap.Width, bitmap.Height);
                    for (int x = 0; x < matrix.Width; x++)
                        for (int y = 0; y < matrix.Height; y++)
                            if (matrix[x, y])
                                graphics.FillRectangle(dark, (x + quiet) * module, (y + quiet) * module, module, module);
                }
                bitmap.Save(stream, format);
            }
        }
    }
}
