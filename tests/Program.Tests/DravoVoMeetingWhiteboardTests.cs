using System;
using System.Collections.Generic;
using System.IO;
using DravoVo;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The rules by which the whiteboard takes the meeting server's pages (LayerWindow's
    /// SyncPagesAsync and AppServerOn* handlers, through WhiteboardSync). The window itself is WPF
    /// and doesn't run under Mono.
    /// </summary>
    public class DravoVoMeetingWhiteboardTests
    {
        [Fact]
        public void JoiningDropsThePagesTheServerNoLongerHoldsAndLoadsItsSelectedPageFirst()
        {
            var states = new[] { "inkNormal", "inkWhite§001-a", "inkWhite§002-b", "inkWhite§003-c" };
            var localPages = new List<string>();
            foreach (var state in states)
                if (WhiteboardSync.PageKey(state) != null) localPages.Add(WhiteboardSync.PageKey(state));

            Assert.Equal(new[] { "001-a", "002-b", "003-c" }, localPages);
            Assert.Equal(new[] { "001-a", "003-c" }, WhiteboardSync.Missing(localPages, new[] { "002-b", "004-d" }));

            var now = DateTimeOffset.Now;
            var server = new[]
            {
                new KeyValuePair<string, DateTimeOffset>("004-d", now.AddMinutes(3)),
                new KeyValuePair<string, DateTimeOffset>("002-b", now.AddMinutes(1)),
                new KeyValuePair<string, DateTimeOffset>("005-e", now.AddMinutes(2)),
            };
            Assert.Equal(new[] { "005-e", "002-b", "004-d" }, WhiteboardSync.LoadOrder(server, "005-e"));
            // An unknown or missing selection leaves the pages in their creation order.
            Assert.Equal(new[] { "002-b", "005-e", "004-d" }, WhiteboardSync.LoadOrder(server, null));
        }

        [Fact]
        public void AServerPageFitsTheWhiteboardByItsSmallerRatioAndAnEmptySizeKeepsItsScale()
        {
            Assert.Equal(0.8, WhiteboardSync.FitFactor(1000, 500, 800, 600), 6);
            Assert.Equal(2.0, WhiteboardSync.FitFactor(960, 540, 1920, 1080), 6);
            Assert.Equal(1.0, WhiteboardSync.FitFactor(0, 0, 1920, 1080));
            // Size.Empty is negative infinity by infinity.
            Assert.Equal(1.0, WhiteboardSync.FitFactor(double.NegativeInfinity, double.NegativeInfinity, 1920, 1080));
            Assert.Equal(1.0, WhiteboardSync.FitFactor(1920, 1080, 0, 1080));
        }

        [Fact]
        public void OnlyAScreenshotOfTheMeetingShowsInThePagesListBeforeItsPage()
        {
            var root = Path.Combine(Path.GetTempPath(), "DravoVoMeetingWhiteboardTests", "Root");
            var screenshots = Path.Combine(root, "Screenshots");

            Assert.True(WhiteboardSync.IsPagesListDocument(Path.Combine(screenshots, "screenshot-10.00.00-page-001.png"), screenshots));
            Assert.True(WhiteboardSync.IsPagesListDocument(Path.Combine(screenshots, "a.png"), screenshots + Path.DirectorySeparatorChar));
            Assert.False(WhiteboardSync.IsPagesListDocument(Path.Combine(root, "Documents", "report.pdf"), screenshots));
            Assert.False(WhiteboardSync.IsPagesListDocument(Path.Combine(screenshots, "sub", "a.png"), screenshots));
            Assert.False(WhiteboardSync.IsPagesListDocument(Path.Combine(root, "Screenshots2", "a.png"), screenshots));
            Assert.False(WhiteboardSync.IsPagesListDocument(Path.Combine(screenshots, "a.png"), null));

            // It sits before the page it was taken of.
            Assert.Equal("002-7f3c-4a1e", WhiteboardSync.ScreenshotPageKey(Path.Combine(screenshots, "screenshot-10.00.00-page-002-7f3c-4a1e.png")));
            Assert.Null(WhiteboardSync.ScreenshotPageKey(Path.Combine(screenshots, "photo.png")));
            Assert.Null(WhiteboardSync.ScreenshotPageKey(Path.Combine(screenshots, "screenshot-10.00.00-page-.png")));
        }
    }
}
