using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DravoVo
{
    /// <summary>
    /// The rules by which LayerWindow takes the meeting server's whiteboard (SyncPagesAsync and
    /// the AppServerOn* messages): which page states and elements the server no longer has, the
    /// order pages load in, the scale of a server page on this whiteboard and which shared
    /// documents the pages list shows. Page states are keyed "inkWhite§" + the page key.
    /// </summary>
    public static class WhiteboardSync
    {
        public const string PagePrefix = "inkWhite§";

        /// <summary>The page key of a whiteboard page state's key, null for any other state.</summary>
        public static string PageKey(string stateKey)
        {
            return stateKey != null && stateKey.StartsWith(PagePrefix, StringComparison.Ordinal) ? stateKey.Substring(PagePrefix.Length) : null;
        }

        /// <summary>The local keys that the server's keys don't hold, in their local order.</summary>
        public static List<string> Missing(IEnumerable<string> localKeys, IEnumerable<string> serverKeys)
        {
            var server = new HashSet<string>(serverKeys ?? Enumerable.Empty<string>());
            return (localKeys ?? Enumerable.Empty<string>()).Where(k => k != null && !server.Contains(k)).ToList();
        }

        /// <summary>
        /// The order in which the server's pages are loaded: the selected page first, then the
        /// others by creation date (the pages list's order).
        /// </summary>
        public static List<string> LoadOrder(IEnumerable<KeyValuePair<string, DateTimeOffset>> pages, string selectedPageKey)
        {
            return (pages ?? Enumerable.Empty<KeyValuePair<string, DateTimeOffset>>())
                .OrderBy(p => p.Key == selectedPageKey ? 0 : 1)
                .ThenBy(p => p.Value)
                .Select(p => p.Key)
                .ToList();
        }

        /// <summary>
        /// The uniform factor that fits a server page into this whiteboard (its strokes and pen
        /// widths scale by it); 1 when either size is empty.
        /// </summary>
        public static double FitFactor(double pageWidth, double pageHeight, double targetWidth, double targetHeight)
        {
            if (!(pageWidth > 0 && pageHeight > 0 && targetWidth > 0 && targetHeight > 0) || double.IsInfinity(pageWidth) || double.IsInfinity(pageHeight))
                return 1d;
            return Math.Min(targetWidth / pageWidth, targetHeight / pageHeight);
        }

        /// <summary>
        /// Whether a shared document shows in the pages list: a file in the meeting's screenshots
        /// folder (the keyless previews that the pages list deletes as documents).
        /// </summary>
        public static bool IsPagesListDocument(string path, string screenshotsFolder)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(screenshotsFolder))
                return false;
            return Utils.FileUtils.IsPathEquals(Path.GetDirectoryName(path), screenshotsFolder);
        }

        /// <summary>
        /// The page a screenshot was taken of, from its name ("screenshot-10.00.00-page-{key}.png",
        /// LayerWindow's PrintScreenAsync); null when the name names none.
        /// </summary>
        public static string ScreenshotPageKey(string path)
        {
            var name = Path.GetFileNameWithoutExtension(path ?? string.Empty);
            int index = name.LastIndexOf("-page-", StringComparison.OrdinalIgnoreCase);
            return index < 0 || index + 6 >= name.Length ? null : name.Substring(index + 6);
        }
    }
}
