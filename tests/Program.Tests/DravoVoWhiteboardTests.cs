using System;
using System.IO;
using System.Threading.Tasks;
using DravoVo;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The whiteboard's page previews (InkPagePreview), which the LayerWindow's pages list shows,
    /// clones with a page and drops with it. The window itself is WPF and doesn't run under Mono.
    /// </summary>
    public class DravoVoWhiteboardTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "DravoVoWhiteboardTests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        [Fact]
        public async Task APagePreviewIsSavedAndReadBackAndAClonedPageCarriesItUnderItsOwnFolder()
        {
            var preview = new InkPagePreview(Path.Combine(folder, "Page-001", "preview.jpg")) { Key = "001" };
            await preview.SetPreviewDataAsync(new byte[] { 1, 2, 3 });

            Assert.Equal(new byte[] { 1, 2, 3 }, await preview.GetPreviewDataAsync());

            var clone = await preview.CloneAsync("002");
            Assert.Equal("002", clone.Key);
            Assert.Equal(Path.Combine(folder, "Page-002", "preview.jpg"), clone.PreviewUrl);
            Assert.Equal(new byte[] { 1, 2, 3 }, await clone.GetPreviewDataAsync());

            // A new preview of the clone leaves the source's as it was.
            await clone.SetPreviewDataAsync(new byte[] { 9 });
            Assert.Equal(new byte[] { 1, 2, 3 }, await preview.GetPreviewDataAsync());
        }

        [Fact]
        public async Task ADeletedPagesPreviewIsNeitherReadNorWrittenAndAPreviewWithoutAFileReadsNull()
        {
            var empty = new InkPagePreview(Path.Combine(folder, "Page-003", "preview.jpg"));
            Assert.Null(await empty.GetPreviewDataAsync());

            var preview = new InkPagePreview(Path.Combine(folder, "Page-004", "preview.jpg"));
            await preview.SetPreviewDataAsync(new byte[] { 4 });
            preview.Dispose();

            Assert.True(preview.IsDisposed);
            Assert.Null(await preview.GetPreviewDataAsync());
            await preview.SetPreviewDataAsync(new byte[] { 5 });
            for (int i = 0; i < 50 && File.Exists(preview.PreviewUrl); i++) await Task.Delay(100);
            Assert.False(File.Exists(preview.PreviewUrl));
        }

        [Fact]
        public void ARotatedPointKeepsItsFractionalCoordinates()
        {
            var point = new System.Windows.Point(10.4, 2.6);

            Assert.Equal(point, DravoVo.Utils.MathExtensions.RotatePoint(point, new System.Windows.Point(0, 0), 0));
            var turned = DravoVo.Utils.MathExtensions.RotatePoint(new System.Windows.Point(1.25, 0), new System.Windows.Point(0, 0), 90);
            Assert.Equal(0, turned.X, 9);
            Assert.Equal(1.25, turned.Y, 9);
        }
    }
}
