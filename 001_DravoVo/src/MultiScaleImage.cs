/*
 * Builds a zoomable, tiled view of one image file by running the bundled vips tool to cut it into
 * a pyramid of tiles on disk, then describing those tiles per zoom level. LoadAsync is the main
 * entry: it checks whether a tile set already exists, applies any EXIF rotation to the source
 * file, reads the size and thumbnail (reporting each through callbacks), and creates tiles only
 * when missing. The tile folder is derived from the file's path, an optional FolderTiles setting
 * and the file's last write time. GetMaxLevel, GetLevelFromSize, GetSizeFromLevel and
 * GetLevelTiles then map display sizes to levels and levels to tile rectangles, caching each
 * level's tile list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

using DravoVo.Utils;

namespace DravoVo
{
    public class MultiScaleImage
    {
        private ImageSource thumb;
        private Size size;
        private string path;

        private static readonly Size ThumbSize = new Size(800, 800);

        /// <summary>
        /// Tile lists keyed by "Tiles{level}", filled lazily by GetLevelTiles.
        /// </summary>
        private readonly Dictionary<String, List<Tile>> cache = new Dictionary<String, List<Tile>>();

        public static readonly int TileSize = 400;
        public static readonly int TileOverlap = 4;

        public ImageSource Thumb { get => thumb; private set => thumb = value; }
        public Size Size { get => size; private set => size = value; }
        public string Path { get => path; private set => path = value; }

        private MultiScaleImage() { }

        /// <summary>
        /// Blocking construction: tiles are generated on every call, no rotation is applied, and a
        /// tile-creation failure is not reported.
        /// </summary>
        public MultiScaleImage(string imagePath)
        {
            Path = imagePath;

            var uri = new Uri(imagePath, UriKind.Absolute);
            Size = ImageUtils.GetImageSizeFromUri(uri);
            Thumb = ImageUtils.GetBitmapImageFromUri(uri, ThumbSize, CancellationToken.None);
            CreateTiles();
        }

        public static Task<MultiScaleImage> LoadAsync(string imagePath, IProgress<ProgressStatus> progress = null, CancellationToken cancelToken = new CancellationToken(), Action<Size> onGetSize = null, Action<ImageSource> onGetThumb= null)
        {
            return LoadAsync(imagePath, Task.Factory, progress, cancelToken, onGetSize, onGetThumb);
        }

        /// <summary>
        /// Returns null when cancelled, when the size cannot be read, or when tiles could not be
        /// made. onGetSize and onGetThumb fire before tile creation, so a caller can show the image
        /// early. The blocking vips work runs on creationFactory.
        /// </summary>
        public async static Task<MultiScaleImage> LoadAsync(string imagePath, TaskFactory creationFactory, IProgress<ProgressStatus> progress = null, CancellationToken cancelToken = new CancellationToken(),
            Action<Size> onGetSize = null, Action<ImageSource> onGetThumb = null)
        {
            Uri uri = new Uri(imagePath, UriKind.Absolute);
            MultiScaleImage dzi = new MultiScaleImage { Path = imagePath };

            // An existing first tile means a tile set for the file's current write time exists, so
            // rotation and tile creation are both skipped.
            bool tilesCreated = File.Exists(dzi.FirstTilePath());
            if (!tilesCreated)
            {
                int rotation = await ImageUtils.GetImageExifRotationFromUriAsync(uri, cancelToken);
                // The rotation value is passed to vips as an angle such as "d90". The source file
                // itself is rewritten, which changes its write time and therefore the tile folder
                // computed later.
                if (rotation > 0)
                    await creationFactory.StartNew(() => dzi.RotateImage(string.Format("d{0}", rotation)));
            }

            var size = await ImageUtils.GetImageSizeFromUriAsync(uri, cancelToken);
            if (cancelToken.IsCancellationRequested) return null;
            if (MathExtensions.IsNullOrEmpty(size)) return null;

            dzi.Size = size;
            onGetSize?.Invoke(size);

            var thumb = await ImageUtils.GetBitmapImageFromUriAsync(uri, ThumbSize, cancelToken);
            if (cancelToken.IsCancellationRequested) return null;

            dzi.Thumb = thumb;
            onGetThumb?.Invoke(thumb);

            if (!tilesCreated)
                tilesCreated = await creationFactory.StartNew(() => dzi.CreateTiles(progress, cancelToken));

            if (cancelToken.IsCancellationRequested) return null;

            return tilesCreated ? dzi : null;
        }
        
        private string FirstTilePath()
        {
            string tilesFolder = GetFolderTiles(Path);

            // The first tile of level 0 is "0/0_0" plus the tile extension, the file whose
            // presence marks a finished tile set.
            return string.IsNullOrEmpty(tilesFolder) ? null : System.IO.Path.Combine(tilesFolder, "0", string.Format("0_0{0}", GetTileExtension(Path)));
        }

        /// <summary>
        /// Layout is &lt;folder&gt;/.&lt;fileName&gt;/.tb_&lt;write ticks&gt;, where &lt;folder&gt;
        /// is the image's own folder unless a FolderTiles setting exists and the image is not
        /// already under it. Tying the last part to the write time makes an edited file get a fresh
        /// tile set.
        /// </summary>
        public static string GetFolderTiles(string fullPath)
        {
            fullPath = FileUtils.GetAbsolutePath(fullPath);
            if(string.IsNullOrEmpty(fullPath)) return null;

            var fileName = System.IO.Path.GetFileName(fullPath);
            string targetFolder = System.IO.Path.GetDirectoryName(fullPath);
            string cacheFolder = Utils.Utils.GetAppSettingsKey<string>("FolderTiles", null);
            
            cacheFolder = FileUtils.GetAbsolutePath(cacheFolder);
            if (!string.IsNullOrEmpty(cacheFolder) && !FileUtils.IsPathChild(targetFolder, cacheFolder))
            {
                targetFolder = cacheFolder;
            }

            // Paths already inside a tile folder stop at the ".<fileName>" level, with no extra
            // timestamp folder.
            if (targetFolder.Contains(".tb_"))
            {
                return System.IO.Path.Combine(targetFolder, string.Format(".{0}", fileName));
            }

            return System.IO.Path.Combine(targetFolder, string.Format(".{0}", fileName), ".tb_" + new FileInfo(fullPath).LastWriteTime.Ticks);
        }

        /// <summary>
        /// GIF and PNG tiles stay PNG, keeping transparency; every other input, including an empty
        /// extension, gets JPEG tiles.
        /// </summary>
        private string GetTileExtension(string filename)
        {
            if(string.IsNullOrEmpty(filename)) return string.Empty;

            var ext = System.IO.Path.GetExtension(filename).ToLower();
            switch (ext)
            {
                case ".gif":
                case ".png":
                    return ".png";
            }

            return ".jpg";
        }

        /// <summary>
        /// Runs vips dzsave in the temp folder, moves its "_files" output into the tile folder,
        /// then waits for the first tile to appear. Returns false on cancellation, a missing
        /// source, any exception, or if the first tile never shows up.
        /// </summary>
        private bool CreateTiles(IProgress<ProgressStatus> progress = null, CancellationToken cancelToken = new CancellationToken())
        {
            Process proc = null;
            bool result = false;
            string tempProcessName = null;
            try
            {
                if (cancelToken.IsCancellationRequested) return false;

                string originfilepath = FileUtils.GetAbsolutePath(Path);
                if(string.IsNullOrEmpty(originfilepath)) return false;
                if (!File.Exists(originfilepath)) return false;

                // Reports 1 percent at start; no further progress is reported here.
                if (progress != null) progress.Report(new ProgressStatus { Status = Path, Percentage = 1 });

                string tempTargetfolder = GetFolderTiles(originfilepath);
                // The parent ".<fileName>" folder is created so the ".tb_" folder can be moved
                // into it.
                string targetTilesfolder = System.IO.Path.GetDirectoryName(tempTargetfolder);
                string tempPath = System.IO.Path.GetTempPath();

                if (!Directory.Exists(targetTilesfolder))
                {
                    Directory.CreateDirectory(targetTilesfolder);
                }

                // Random name with its dots removed, e.g. ".temp_ab12cd34.xyz" becomes
                // "tempab12cd34xyz", so vips does not read part of it as an extension.
                var directory = string.Format(".temp_{0}", System.IO.Path.GetRandomFileName()).Replace(".", "");
                tempProcessName = System.IO.Path.Combine(tempPath, directory);

                if (!cancelToken.IsCancellationRequested)
                {
                    string imgExt = GetTileExtension(originfilepath);
                    // JPEG tiles get a quality of 90 through vips' suffix options.
                    if (imgExt.Contains("jpg")) imgExt += "[Q=90]";

                    ProcessStartInfo procStartInfo = new ProcessStartInfo
                    {
                        FileName = string.Format(@"{0}\Vips\vips.exe", AppDomain.CurrentDomain.BaseDirectory),
                        Arguments = string.Format("dzsave \"{0}\" {1} --depth onetile --tile-size {2} --overlap {3} --suffix {4}",
                        originfilepath, directory, TileSize, TileOverlap, imgExt),
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WorkingDirectory = tempPath
                    };
                    proc = Process.Start(procStartInfo);
                    proc.PriorityClass = ProcessPriorityClass.BelowNormal;

                    // Cancelling kills vips, which unblocks WaitForExit.
                    cancelToken.Register(() => Utils.Utils.KillProcess(ref proc));
                    if (proc != null)
                        proc.WaitForExit();

                    if (!cancelToken.IsCancellationRequested)
                    {
                        // Older ".tb_*" sets for this file are removed before the new set is moved
                        // in, so only one tile version is kept per image.
                        FileUtils.TrySearchDelete(System.IO.Path.GetDirectoryName(tempTargetfolder), ".tb_*");
                        if (FileUtils.TryMove(tempProcessName + "_files", tempTargetfolder))
                        {
                            int elapsed = 0;
                            FileInfo firstTileFile = new FileInfo(FirstTilePath());
                            // Polls every 5 ms for up to 5000 ms for the first tile to become
                            // visible after the move.
                            while (!firstTileFile.Exists && elapsed < 5000)
                            {
                                Thread.Sleep(5);
                                elapsed += 5;
                                firstTileFile.Refresh();
                            }

                            result = firstTileFile.Exists;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                result = false;
            }
            finally
            {
                // Runs on every path, so a vips process left after an exception does not linger.
                // The temp outputs are deleted whether or not the move succeeded.
                Utils.Utils.KillProcess(ref proc);

                if(!string.IsNullOrEmpty(tempProcessName))
                {
                    FileUtils.TryDelete(tempProcessName);
                    FileUtils.TryDelete(tempProcessName + ".dzi");
                    FileUtils.TryDelete(tempProcessName + "_files");
                }
            }

            return result;
        }

        /// <summary>
        /// Writes a rotated copy to a temp file and then moves it over the original. Returns false
        /// on cancellation, a missing source, or an exception.
        /// </summary>
        private bool RotateImage(string vipAngle, CancellationToken cancelToken = new CancellationToken())
        {
            Process proc = null;
            bool result = false;

            try
            {
                if (cancelToken.IsCancellationRequested) return false;
                
                string originfilepath = FileUtils.GetAbsolutePath(Path);

                if (string.IsNullOrEmpty(originfilepath)) return false;
                if (!File.Exists(originfilepath)) return false;

                // The temp name has its own extension replaced by the original's, so vips writes
                // the same image format.
                string temporigin = StringExtensions.LeftToLast(System.IO.Path.GetTempFileName(), ".", false, StringComparison.OrdinalIgnoreCase) + System.IO.Path.GetExtension(originfilepath);
                string tempDir = System.IO.Path.GetDirectoryName(temporigin);
                if (cancelToken.IsCancellationRequested) return false;

                ProcessStartInfo procStartInfo = new ProcessStartInfo
                {
                    FileName = string.Format(@"{0}\Vips\vips.exe", AppDomain.CurrentDomain.BaseDirectory),
                    Arguments = string.Format("rot \"{0}\" \"{1}\" {2}", originfilepath, temporigin, vipAngle),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = tempDir
                };

                proc = Process.Start(procStartInfo);
                proc.PriorityClass = ProcessPriorityClass.BelowNormal;

                cancelToken.Register(() => Utils.Utils.KillProcess(ref proc));
                if (proc != null)
                    proc.WaitForExit();

                // The original is replaced only if the run was not cancelled.
                if (!cancelToken.IsCancellationRequested)
                    result = FileUtils.TryMove(temporigin, originfilepath);
            }
            catch (Exception e)
            {
                result = false;
            }
            finally
            {
                Utils.Utils.KillProcess(ref proc);
            }

            return result;
        }

        /// <summary>
        /// Number of halvings needed before the longer side fits in one tile. Example: 3000x2000
        /// gives log2(3000/400) = 2.91, rounded up to 3. Images whose longer side fits in one tile
        /// give 0.
        /// </summary>
        public int GetMaxLevel()
        {
            return (int)Math.Max(Math.Ceiling(Math.Log(Math.Max(Size.Width, Size.Height) / TileSize, 2)), 0);
        }

        /// <summary>
        /// Returns the lowest level whose scaled size covers the requested size. Example: for
        /// 3000x2000 with max level 3, asking for 1000x600 checks 375x250, then 750x500, then
        /// 1500x1000, and returns 2. Requests larger than the image return the max level.
        /// </summary>
        public int GetLevelFromSize(double width, double height)
        {
            int maxLevel = GetMaxLevel();

            int level = 0;
            while (level <= maxLevel)
            {
                double scale = Math.Pow(0.5, maxLevel - level);
                var currentSize = new Size(Math.Ceiling(Size.Width * scale), Math.Ceiling(Size.Height * scale));
                if (currentSize.Width >= width && currentSize.Height >= height) return level;
                level++;
            }

            return maxLevel;
        }

        /// <summary>
        /// Size is taken from the last tile, which is the bottom-right one because tiles are listed
        /// column by column. An image with no tiles yields an empty Size.
        /// </summary>
        public Size GetSizeFromLevel(int level)
        {
            int maxLevel = GetMaxLevel();

            level = Math.Max(level, 0);
            if (level > 0) level = Math.Min(maxLevel, level);

            var tiles = GetLevelTiles(level);

            if (tiles != null && tiles.Count > 0)
            {
                var maxTile = tiles.Last();
                return new Size((int)(maxTile.Point.X + maxTile.Size.Width), (int)(maxTile.Point.Y + maxTile.Size.Height));
            }

            return new Size();
        }

        public List<Tile> GetLevelTiles(int level)
        {
            int maxLevel = GetMaxLevel();

            level = Math.Max(level, 0);
            // Levels are clamped into 0..max level, so out-of-range requests reuse the nearest
            // level.
            if (level > 0) level = Math.Min(maxLevel, level);

            var id = string.Format("Tiles{0}", level);
            List<Tile> tiles = null;
            cache.TryGetValue(id, out tiles);

            // An empty cached list is rebuilt as well as a missing one.
            if (tiles == null || tiles.Count <= 0)
            {
                tiles = new List<Tile>();

                // Each level below the max halves the size, rounding up. Example: 3000x2000 at
                // level 3 is full size, giving 8 columns (7.5 rounded up) and 5 rows.
                double scale = Math.Pow(0.5, maxLevel - level);
                var size = new Size(Math.Ceiling(Size.Width * scale), Math.Ceiling(Size.Height * scale));
                int columns = (int)Math.Ceiling(size.Width / TileSize);
                int rows = (int)Math.Ceiling(size.Height / TileSize);

                string tileExt = GetTileExtension(Path);
                // Column-outer, row-inner order; GetSizeFromLevel depends on the last tile being
                // the bottom-right one.
                for (int column = 0; column <= columns - 1; column++)
                {
                    for (int row = 0; row <= rows - 1; row++)
                    {
                        string path = System.IO.Path.Combine(GetFolderTiles(Path), level.ToString(), string.Format("{0}_{1}{2}", column, row, tileExt));

                        #region Calculate the overlap
                        // Tiles extend TileOverlap pixels into each neighbour. Example at 3000
                        // wide: column 0 is x=0, width 404 (400 plus right overlap); column 7
                        // starts at 2800, shifts to 2796, and has width 200+4 = 204, ending at
                        // 3000.
                        var posX = column * TileSize;
                        var posY = row * TileSize;

                        var sizeX = (int)Math.Min(size.Width - posX, TileSize);
                        var sizeY = (int)Math.Min(size.Height - posY, TileSize);

                        if (posX > 0)
                        {
                            posX = posX - TileOverlap;
                            sizeX = sizeX + TileOverlap;
                        }

                        if (column < columns - 1)
                            sizeX = sizeX + TileOverlap;

                        if (posY > 0)
                        {
                            posY = posY - TileOverlap;
                            sizeY = sizeY + TileOverlap;
                        }

                        if (row < rows - 1)
                            sizeY = sizeY + TileOverlap;
                        #endregion

                        tiles.Add(new Tile { Path = path, Size = new Size(sizeX, sizeY), Point = new Point(posX, posY) });
                    }
                }

                cache.Add(id, tiles);
            }

            return tiles;
        }
    }
}
