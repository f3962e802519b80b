// Stand-in for Gma.QrCodeNet (not served): what 001_DravoVo's Utils.QRCodeGenerate uses of it. The served ZXing.Net
// encodes the text into QR modules; GraphicsRenderer draws them with GDI+, a fixed number of pixels a module, inside
// a quiet zone, and writes the picture to a stream.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ZXingEncoder = ZXing.QrCode.Internal.Encoder;
using ZXingLevel = ZXing.QrCode.Internal.ErrorCorrectionLevel;

namespace Gma.QrCodeNet.Encoding
{
    /// <summary>How much of a damaged code can be recovered: about 7%, 15%, 25% or 30%.</summary>
    public enum ErrorCorrectionLevel
    {
        L,
        M,
        Q,
        H
    }

    public class QrEncoder
    {
        private readonly ErrorCorrectionLevel level;

        public QrEncoder(ErrorCorrectionLevel level)
        {
            this.level = level;
        }

        public QrCode Encode(string content)
        {
            var levels = new[] { ZXingLevel.L, ZXingLevel.M, ZXingLevel.Q, ZXingLevel.H };
            var modules = ZXingEncoder.encode(content, levels[(int)level]).Matrix;
            var matrix = new BitMatrix(modules.Width, modules.Height);
            for (var y = 0; y < modules.Height; y++)
                for (var x = 0; x < modules.Width; x++)
                    matrix[x, y] = modules[x, y] == 1;
            return new QrCode(matrix);
        }
    }

    public class QrCode
    {
        internal QrCode(BitMatrix matrix)
        {
            Matrix = matrix;
        }

        public BitMatrix Matrix { get; }
    }

    /// <summary>The code's modules: true for a dark one.</summary>
    public class BitMatrix
    {
        private readonly bool[,] modules;

        internal BitMatrix(int width, int height)
        {
            modules = new bool[width, height];
        }

        public int Width => modules.GetLength(0);

        public int Height => modules.GetLength(1);

        public bool this[int x, int y]
        {
            get => modules[x, y];
            internal set => modules[x, y] = value;
        }
    }
}

namespace Gma.QrCodeNet.Encoding.Windows.Render
{
    /// <summary>The light border around the code, in modules.</summary>
    public enum QuietZoneModules
    {
        Two = 2
    }

    public class FixedModuleSize
    {
        public FixedModuleSize(int moduleSize, QuietZoneModules quietZone)
        {
            ModuleSize = moduleSize;
            QuietZone = (int)quietZone;
        }

        internal int ModuleSize { get; }

        internal int QuietZone { get; }
    }

    public class GraphicsRenderer
    {
        private readonly FixedModuleSize size;
        private readonly Brush dark;
        private readonly Brush light;

        public GraphicsRenderer(FixedModuleSize size, Brush dark, Brush light)
        {
            this.size = size;
            this.dark = dark;
            this.light = light;
        }

        public void WriteToStream(BitMatrix matrix, ImageFormat format, Stream stream)
        {
            var module = size.ModuleSize;
            var border = size.QuietZone * module;
            using (var bitmap = new Bitmap(matrix.Width * module + 2 * border, matrix.Height * module + 2 * border))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.FillRectangle(light, 0, 0, bitmap.Width, bitmap.Height);
                    for (var y = 0; y < matrix.Height; y++)
                        for (var x = 0; x < matrix.Width; x++)
                            if (matrix[x, y])
                                graphics.FillRectangle(dark, border + x * module, border + y * module, module, module);
                }
                bitmap.Save(stream, format);
            }
        }
    }
}
