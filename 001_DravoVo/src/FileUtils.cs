/*
 * Static helpers for Windows paths and files. They resolve paths, expanding {Token} placeholders
 * and joining relative paths to the application base folder, and they classify paths by what
 * exists on disk or by extension. They also delete, move or copy files and folders with retries.
 * Many path-taking members first pass the path through GetAbsolutePath, which expands placeholders
 * with ReplaceCustomVariables, decides relativity with IsPathRelative and trims a trailing
 * separator, so comparisons and existence checks all see one form. TryDelete, TryMove and TryCopy
 * share one retry pattern: classify with GetPathType, attempt inside a try, and on any exception
 * sleep and retry until the time budget or the cancellation token ends it. The remaining members
 * read and write whole files in 1 MB slices, compare file contents, probe folder permissions,
 * build unused names, and touch the registry, file ACLs and WinINet.
 */
namespace DravoVo
{
    using System;
    using System.IO;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Text;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.Win32;
    using System.Diagnostics;
    using System.Collections.Generic;

    namespace Utils
    {
        /// <summary>
        ///     ファイルやパスに関する便利クラス
        /// </summary>
        public class FileUtils
        {
            #region public

            /// <summary>
            /// GetPathType returns this value. File or Directory is returned only for something
            /// that exists on disk; None covers a missing path, an empty one, and any path whose
            /// check threw.
            /// </summary>
            public enum PathType
            {
                None,
                File,
                Directory
            }

            /// <summary>
            ///     フルパスに変換する(相対パス対策)
            /// </summary>
            /// <param name="path">パス</param>
            /// <returns>フルパス</returns>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static string GetAbsolutePath(string path)
            {
                // Null, empty and whitespace-only input returns an empty string rather than null,
                // so callers can test the result with IsNullOrEmpty alone.
                if (string.IsNullOrWhiteSpace(path)) return string.Empty;

                // Starts empty, so any exception swallowed by the catch below makes the method
                // return an empty string rather than a half-built path.
                var final = string.Empty;
                try {
                    path = path.Trim();
                    // Placeholders are expanded before the relative test, so "{AppFolder}logs" or
                    // "{Temp}x" is already absolute here and is not joined to the base directory a
                    // second time.
                    ReplaceCustomVariables(ref path);

                    // A relative path is resolved against AppDomain.CurrentDomain.BaseDirectory,
                    // not the working directory. For example, "data\a.txt" with base "C:\App\"
                    // becomes "C:\App\data\a.txt". GetFullPath also collapses "." and ".."
                    // segments.
                    if (IsPathRelative(path))
                        final = Path.GetFullPath(
                            Path.Combine(
                                AppDomain.CurrentDomain.BaseDirectory, path));
                    else
                        final = Path.GetFullPath(path);

                    if (string.IsNullOrEmpty(final)) return final;

                    // Drive roots keep their separator, because "C:" without it would mean the
                    // current folder on that drive; "C:\" is returned unchanged.
                    if ( final.EndsWith(@":\")) return final;
                    if (final.EndsWith(":/")) return final;
                    // One trailing separator is dropped from any other path, so "C:\App\data\"
                    // becomes "C:\App\data". Paths compared as strings in IsPathEquals and
                    // IsPathChildOrEqual then match whether or not the caller wrote the slash.
                    if (final.EndsWith(@"\")) final = final.Substring(0, final.Length - 1);
                    else if (final.EndsWith("/")) final = final.Substring(0, final.Length - 1);
                }
                catch { }

                return final;
            }


            /// <summary>
            /// Expands the {Name} tokens below inside value, in place through ref, and returns true
            /// if at least one was found. Tokens match case-sensitively, and every occurrence of a
            /// token is replaced. The value must not be null.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool ReplaceCustomVariables(ref string value)
            {
                // Quick exit: without any "{" nothing can match, so value is left untouched and
                // false is returned.
                if (value.IndexOf("{") == -1)
                    return false;

                bool done = false;

                if (value.IndexOf("{Archive}") != -1) {
                    // {Archive} comes from the "Archive" app setting. A missing or blank setting
                    // falls back to the application base directory, which ends with a separator.
                    string archiveDir = Utils.GetAppSettingsKey<string>("Archive", null);
                    if (string.IsNullOrWhiteSpace(archiveDir)) archiveDir = AppDomain.CurrentDomain.BaseDirectory;
                    value = value.Replace("{Archive}", archiveDir);
                    done = true;
                }

                if (value.IndexOf("{DataDirectory}") != -1) {
                    value = value.Replace("{DataDirectory}", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
                    done = true;
                }

                if (value.IndexOf("{CommonDataDirectory}") != -1) {
                    value = value.Replace("{CommonDataDirectory}", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                    done = true;
                }

                if (value.IndexOf("{Documents}") != -1) {
                    value = value.Replace("{Documents}", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
                    done = true;
                }

                // {MyDocuments} is an alias of {Documents}; both map to SpecialFolder.Personal.
                if (value.IndexOf("{MyDocuments}") != -1) {
                    value = value.Replace("{MyDocuments}", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
                    done = true;
                }

                if (value.IndexOf("{Desktop}") != -1) {
                    value = value.Replace("{Desktop}", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                    done = true;
                }

                if (value.IndexOf("{UserName}") != -1) {
                    // {UserName} is Environment.UserName, the logon name of the current user
                    // without a domain part.
                    value = value.Replace("{UserName}", Environment.UserName);
                    done = true;
                }

                // BaseDirectory ends with a separator, so "{AppFolder}logs" needs no slash between
                // the two parts.
                if (value.IndexOf("{AppFolder}") != -1) {
                    value = value.Replace("{AppFolder}", AppDomain.CurrentDomain.BaseDirectory);
                    done = true;
                }

                // The current culture's short date goes through CleanFileName with "." as the
                // replacement. Separators such as "/", which are invalid in file names, become
                // dots, so the result can form part of a file or folder name.
                if (value.IndexOf("{Date}") != -1) {
                    value = value.Replace("{Date}", CleanFileName(DateTime.Now.ToString("d"), ".", false));
                    done = true;
                }

                // Path.GetTempPath ends with a separator, so "{Temp}x.log" joins directly.
                if (value.IndexOf("{Temp}") != -1) {
                    value = value.Replace("{Temp}", Path.GetTempPath());
                    done = true;
                }

                // True when any token was replaced. Unknown tokens such as "{Foo}" stay in the
                // string and do not count.
                return done;
            }

            /// <summary>
            ///     相対パスかを判定する
            /// </summary>
            /// <param name="path">判定したいパス</param>
            /// <returns>相対パス？</returns>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool IsPathRelative(string path)
            {
                // The test is purely textual and never touches the disk; null or empty counts as
                // relative.
                if (string.IsNullOrEmpty(path)) return true;
                // A drive separator after the first character marks the path absolute, e.g. "C:\x"
                // or "C:/x", where IndexOf returns 1. "C:x", with no separator after the colon,
                // falls through and is treated as relative.
                if (path.IndexOf(@":\") > 0) return false;
                if (path.IndexOf(@":/") > 0) return false;

                // UNC paths such as "\\server\share" are absolute. Everything else, including
                // "\folder" rooted on the current drive, is reported relative, so GetAbsolutePath
                // joins it to the base directory.
                return !path.StartsWith(@"\\");
            }

            /// <summary>
            ///     指定したパスがディレクトリかどうかを判定する
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool IsPathDirectory(string path)
            {
                // Guesses whether a path names a folder, even one that does not exist yet. Null
                // returns false; other input is normalised first.
                if (path is null)
                    return false;

                path = GetAbsolutePath(path);

                // When an item exists, the disk decides, ahead of any textual hint.
                if (Directory.Exists(path))
                    return true;

                if (File.Exists(path))
                    return false;

                // For a path that does not exist, a trailing separator means directory.
                // GetAbsolutePath has already stripped one from non-root paths, so in practice the
                // extension test below usually decides.
                if (new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }.Any((x) => path.EndsWith(x.ToString())))
                    return true;

                // A path with no extension is taken as a folder. "C:\out\new" gives true,
                // "C:\out\new.txt" gives false, and a missing folder named "v1.2" gives false.
                string extension = Path.GetExtension(path);
                return string.IsNullOrWhiteSpace(extension);
            }

            /// <summary>
            ///     Check the paths are the equal
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool IsPathEquals(string path, string path2)
            {
                path = GetAbsolutePath(path);
                path2 = GetAbsolutePath(path2);
                // Both sides are normalised (placeholders, base directory, trailing separator) and
                // compared ignoring case. With base "C:\App\", "data\a.TXT" and
                // "C:\App\data\a.txt" are equal. Two empty results, for instance from two invalid
                // paths, also compare equal.
                return string.Equals(GetAbsolutePath(path), GetAbsolutePath(path2), StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            ///     Check the path is included in root path
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool IsPathChild(string path, string rootPath)
            {
                // True when path lies somewhere below rootPath. A path equal to the root is not
                // its own child, because only its parent folder is checked.
                path = GetAbsolutePath(path);
                rootPath = GetAbsolutePath(rootPath);
                if (string.IsNullOrEmpty(path)) return false;
                if (string.IsNullOrEmpty(rootPath)) return false;

                // Example: path "C:\r\a\b.txt" with root "C:\r" has parent "C:\r\a", which
                // IsPathChildOrEqual walks up until "C:\r" matches. For path "C:\r" itself, the
                // parent "C:\" never reaches the root and the result is false.
                var dir = Path.GetDirectoryName(path);
                return IsPathChildOrEqual(dir, rootPath);
            }
            
            /// <summary>
            /// Walks up from path one folder at a time and returns true when path or one of its
            /// ancestors equals rootPath, ignoring case. Whole normalised names are compared, so
            /// "C:\rootX" is not counted as inside "C:\root".
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool IsPathChildOrEqual(string path, string rootPath)
            {
                path = GetAbsolutePath(path);
                rootPath = GetAbsolutePath(rootPath);
                // This check also ends the recursion. Above a drive root, GetDirectoryName returns
                // null, GetAbsolutePath turns that into "", and the next call returns false here.
                if (string.IsNullOrEmpty(rootPath))
                    return false;
                if (string.IsNullOrEmpty(path))
                    return false;

                if (string.Equals(path, rootPath, StringComparison.OrdinalIgnoreCase))
                    return true;

                // Moves one level up and normalises again, e.g. "C:\r\a\b" becomes "C:\r\a". The
                // recursion is as deep as the number of folder levels between path and the drive
                // root.
                path = GetAbsolutePath(Path.GetDirectoryName(path));

                return IsPathChildOrEqual(path, rootPath);
            }

            /// <summary>
            ///     Get the type of the path
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static PathType GetPathType(string path)
            {
                // Checks the disk after normalising, testing files before folders. Any exception,
                // such as one from an invalid path, gives None.
                try
                {
                    path = GetAbsolutePath(path);
                    if (!string.IsNullOrEmpty(path))
                    {
                        if (File.Exists(path))
                            return PathType.File;
                        if (Directory.Exists(path))
                            return PathType.Directory;
                    }
                }
                catch { }

                return PathType.None;
            }

            /// <summary>
            /// Delete the folder or file
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static Task<bool> TryDeleteAsync(string path, int maxWaitForAccess = 2000, bool waitComplete = true, CancellationToken cancel = default)
            {
                // Empty input gives a completed false task without using the thread pool.
                if (string.IsNullOrEmpty(path))
                    return Task.FromResult(false);

                // The blocking TryDelete, including its sleeps, runs on a thread-pool thread. The
                // token is only observed inside TryDelete, not by Task.Run.
                return Task.Run(() => {
                    return TryDelete(path, maxWaitForAccess, waitComplete, cancel);
                });
            }

            /// <summary>
            /// Delete the folder or file
            /// </summary>
            /// <param name="maxWaitForAccess">Wait for delete in "max wait" milliseconds, otherwise return false at "maxWaitForAccess" timeout</param>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool TryDelete(string path, int maxWaitForAccess = 2000, bool waitComplete = true, CancellationToken cancel = default)
            {
                // Deletes a file or a whole folder tree and returns true once it is gone. A
                // cancelled token gives false before anything is tried.
                if (cancel.IsCancellationRequested)
                    return false;

                var type = GetPathType(path);
                // A path that does not exist also gives false, so the result alone does not tell
                // "already gone" apart from "could not delete".
                if (type == PathType.None)
                    return false;

                // Wait between retries until the item can be deleted
                int waitBeforeRetry = maxWaitForAccess < 0 ? 150 : Math.Max(1, Math.Min(150, maxWaitForAccess));
                // The retry pause is at most 150 ms and never longer than the budget: 2000 gives
                // 150, 40 gives 40, and 0 gives 1, which goes unused because 0 means a single try.
                // A negative budget keeps 150 ms with no time limit. The budget is measured from
                // this moment.
                var started = DateTime.Now;
                while (true)
                {
                    try
                    {
                        // The type is decided once before the loop, so every retry repeats the
                        // same kind of delete.
                        switch (type)
                        {
                            case PathType.File:
                                // Clearing the attributes first removes ReadOnly, which would
                                // otherwise make File.Delete fail.
                                File.SetAttributes(path, FileAttributes.Normal);
                                File.Delete(path);
                                if (!waitComplete)
                                    return true;
                                // With waitComplete, the call blocks until the name is no longer
                                // listed, polling every millisecond. Windows can keep a deleted
                                // file visible while other handles to it stay open. Only
                                // cancellation ends this wait; maxWaitForAccess does not apply to
                                // it.
                                while (File.Exists(path))
                                {
                                    if (cancel.IsCancellationRequested)
                                        return false;

                                    Thread.Sleep(1);
                                }
                                return true;
                            case PathType.Directory:
                                // The recursive delete removes the contents too. A locked or
                                // read-only item inside throws, and the whole delete is retried
                                // after the pause.
                                Directory.Delete(path, true);
                                if (!waitComplete)
                                    return true;
                                while (Directory.Exists(path))
                                {
                                    if (cancel.IsCancellationRequested)
                                        return false;

                                    Thread.Sleep(1);
                                }
                                return true;
                        }
                    }
                    catch { }

                    // Reached only after an exception. Cancellation or a zero budget stops at
                    // once; a positive budget stops once that many milliseconds have passed since
                    // start; a negative budget retries until cancelled. With the default 2000
                    // there are roughly 13 pauses of 150 ms.
                    if (cancel.IsCancellationRequested)
                        return false;
                    if (maxWaitForAccess == 0)
                        return false;
                    if (maxWaitForAccess > 0 && (DateTime.Now - started).TotalMilliseconds >= maxWaitForAccess)
                        return false;

                    Thread.Sleep(waitBeforeRetry);
                }
            }

            /// <summary>
            /// Move the folder or file
            /// </summary>
            /// <param name="maxWaitForAccess">Wait for move in "max wait" milliseconds, otherwise return false at "maxWaitForAccess" timeout</param>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool TryMove(string path, string destPath, int maxWaitForAccess = 2000, bool waitComplete = true, CancellationToken cancel = default)
            {
                // Moves a file or folder to destPath, replacing an existing target file and
                // merging into an existing target folder. It uses the same retry and budget rules
                // as TryDelete, and a missing source gives false.
                if (cancel.IsCancellationRequested)
                    return false;

                var type = GetPathType(path);
                if (type == PathType.None)
                    return false;

                // Wait between retries until the item can be moved
                int waitBeforeRetry = maxWaitForAccess < 0 ? 150 : Math.Max(1, Math.Min(150, maxWaitForAccess));
                var started = DateTime.Now;
                while (true)
                {
                    try
                    {
                        switch (type)
                        {
                            case PathType.File:
                                // A move onto the same file can only change the case of its name.
                                if (IsPathEquals(path, destPath))
                                {
                                    // Only names that differ in letter case reach File.Move here,
                                    // which renames the file. For exactly equal names nothing
                                    // happens and true is returned.
                                    if (!string.Equals(GetAbsolutePath(path), GetAbsolutePath(destPath), StringComparison.Ordinal))
                                        File.Move(path, destPath);
                                    return true;
                                }
                                // An existing target file is removed first, because File.Move does
                                // not overwrite; clearing its attributes lets a ReadOnly target
                                // go. If the move then fails, the target stays deleted.
                                if (File.Exists(destPath))
                                {
                                    File.SetAttributes(destPath, FileAttributes.Normal);
                                    File.Delete(destPath);
                                    while (File.Exists(destPath))
                                    {
                                        if (cancel.IsCancellationRequested)
                                            return false;

                                        Thread.Sleep(1);
                                    }
                                }
                                else
                                {
                                    // When the target does not exist, its parent folder is
                                    // created, so moving to "C:\new\sub\a.txt" works even if
                                    // "C:\new\sub" is missing.
                                    var parentDir = Path.GetDirectoryName(destPath);
                                    if (!Directory.Exists(parentDir))
                                        Directory.CreateDirectory(parentDir);
                                }

                                File.Move(path, destPath);
                                if (!waitComplete)
                                    return true;
                                // Waits until the source name has disappeared, polling each
                                // millisecond; only cancellation ends this wait early.
                                while (File.Exists(path))
                                {
                                    if (cancel.IsCancellationRequested)
                                        return false;

                                    Thread.Sleep(1);
                                }
                                return true;
                            case PathType.Directory:
                                // If the target folder exists, the two folders are merged: each
                                // subfolder and file is moved on its own. If any child move
                                // fails, the source is kept and false is returned.
                                if (Directory.Exists(destPath))
                                {
                                    // Children are moved recursively with the same budget, token
                                    // and waitComplete, folders first and then files. The &= below
                                    // keeps going after a failure, so as much as possible is
                                    // moved.
                                    var allMoved = true;
                                    var folders = Directory.GetDirectories(path);
                                    for(int i = 0; i < folders.Length; i++)
                                    {
                                        if (cancel.IsCancellationRequested)
                                            return false;

                                        var src = folders[i];
                                        var folderName = Path.GetFileName(src);
                                        // Each subfolder goes to the same name under destPath, and
                                        // merges again if a folder of that name already exists
                                        // there.
                                        allMoved &= TryMove(src, Path.Combine(destPath, folderName), maxWaitForAccess, waitComplete, cancel);
                                    }

                                    var files = Directory.GetFiles(path);
                                    for(int i = 0; i < files.Length; i++)
                                    {
                                        if (cancel.IsCancellationRequested)
                                            return false;

                                        var src = files[i];
                                        var filename = Path.GetFileName(src);
                                        var dest = Path.Combine(destPath, filename);
                                        allMoved &= TryMove(src, dest, maxWaitForAccess, waitComplete, cancel);
                                    }

                                    // A retry after an exception lists the source again, so
                                    // children already moved are not listed and only the rest are
                                    // tried.
                                    if (!allMoved)
                                        return false;

                                    // Once all children have left, the source folder is usually
                                    // empty; it may already be gone if something else removed it.
                                    if (!Directory.Exists(path))
                                        return true;

                                    // The recursive delete removes the emptied source folder
                                    // together with any item that appeared in it during the merge.
                                    Directory.Delete(path, true);
                                    if (!waitComplete)
                                        return true;
                                    while (Directory.Exists(path))
                                    {
                                        if (cancel.IsCancellationRequested)
                                            return false;

                                        Thread.Sleep(1);
                                    }
                                }
                                else
                                {
                                    // On Windows, Directory.Move needs a target that does not
                                    // exist on the same volume; a failure is retried until the
                                    // budget ends.
                                    Directory.Move(path, destPath);
                                    if (!waitComplete)
                                        return true;
                                    // Polls every 5 ms until the source name is gone; cancellation
                                    // is the only early exit.
                                    while (Directory.Exists(path))
                                    {
                                        if (cancel.IsCancellationRequested)
                                            return false;

                                        Thread.Sleep(5);
                                    }
                                }
                                return true;
                        }
                    }
                    catch (Exception)
                    {
                    }

                    if (cancel.IsCancellationRequested)
                        return false;
                    if (maxWaitForAccess == 0)
                        return false;
                    if (maxWaitForAccess > 0 && (DateTime.Now - started).TotalMilliseconds >= maxWaitForAccess)
                        return false;

                    Thread.Sleep(waitBeforeRetry);
                }
            }

            /// <summary>
            /// Copy the folder or file
            /// </summary>
            /// <param name="maxWaitForAccess">Wait for read in "max wait" milliseconds, otherwise return false at "maxWaitForAccess" timeout</param>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool TryCopy(string path, string destPath, int maxWaitForAccess = 2000, bool waitComplete = true, CancellationToken cancel = default)
            {
                // Copies a file or folder tree to destPath, replacing an existing target, with the
                // retry and budget rules of TryDelete. The source is never changed.
                if (cancel.IsCancellationRequested)
                    return false;

                var type = GetPathType(path);
                if (type == PathType.None)
                    return false;

                // Wait read mode until file can be read between retries
                int waitBeforeRetry = maxWaitForAccess < 0 ? 150 : Math.Max(1, Math.Min(150, maxWaitForAccess));
                var started = DateTime.Now;
                while (true)
                {
                    try
                    {
                        switch (type)
                        {
                            case PathType.File:
                                // A file copied onto itself is already in place.
                                if (IsPathEquals(path, destPath))
                                    return true;
                                // The old target is deleted, after clearing ReadOnly, so File.Copy
                                // without overwrite can succeed. For a missing target, its parent
                                // folder is created instead.
                                if (File.Exists(destPath))
                                {
                                    File.SetAttributes(destPath, FileAttributes.Normal);
                                    File.Delete(destPath);
                                    while (File.Exists(destPath))
                                    {
                                        if (cancel.IsCancellationRequested)
                                            return false;

                                        Thread.Sleep(1);
                                    }
                                }
                                else
                                {
                                    var parentDir = Path.GetDirectoryName(destPath);
                                    if (!Directory.Exists(parentDir))
                                        Directory.CreateDirectory(parentDir);
                                }

                                // File.Copy copies the attributes too, so a read-only source gives
                                // a read-only copy; the wait below relies on that flag.
                                File.Copy(path, destPath);

                                if (!waitComplete)
                                    return true;

                                // FileCanRead needs an exclusive read-write open, so this waits
                                // until no handle on the copy is left open, unless the copy is
                                // read-only.
                                while (!FileCanRead(destPath) && (File.GetAttributes(destPath) & FileAttributes.ReadOnly) == 0)
                                {
                                    if (cancel.IsCancellationRequested)
                                        return false;

                                    Thread.Sleep(1);
                                }
                                return true;
                            case PathType.Directory:
                                // An existing target folder is deleted with everything in it
                                // before copying. The result is an exact copy of the source rather
                                // than a merge, unlike TryMove.
                                if (Directory.Exists(destPath))
                                {
                                    Directory.Delete(destPath, true);
                                    while (Directory.Exists(destPath))
                                    {
                                        if (cancel.IsCancellationRequested)
                                            return false;

                                        Thread.Sleep(1);
                                    }
                                }

                                // CreateDirectory also creates any missing parent folders.
                                Directory.CreateDirectory(destPath);

                                // C#のフォルダごとのコピーは、ファイルのみ。パスが長くなると対応できない
                                // Moveと一貫性を持たせるために、自前で再帰コピー
                                var folders = Directory.EnumerateDirectories(path);
                                foreach (var src in folders)
                                {
                                    if (cancel.IsCancellationRequested)
                                        return false;

                                    var dest = Path.Combine(destPath, Path.GetFileName(src));
                                    // Each child is copied recursively with waitComplete forced to
                                    // true and the same budget and token. This method's result
                                    // does not depend on what the children return.
                                    TryCopy(src, dest, maxWaitForAccess, true, cancel);
                                }

                                var files = Directory.EnumerateFiles(path);
                                foreach (var src in files)
                                {
                                    if (cancel.IsCancellationRequested)
                                        return false;

                                    var dest = Path.Combine(destPath, Path.GetFileName(src));
                                    TryCopy(src, dest, maxWaitForAccess, true, cancel);
                                }

                                // Returns true once both loops end without cancellation. An
                                // exception while listing restarts the whole folder copy,
                                // including the delete of the partly built target.
                                return true;
                        }
                    }
                    catch
                    {
                    }

                    if (cancel.IsCancellationRequested)
                        return false;
                    if (maxWaitForAccess == 0)
                        return false;
                    if (maxWaitForAccess > 0 && (DateTime.Now - started).TotalMilliseconds >= maxWaitForAccess)
                        return false;

                    Thread.Sleep(waitBeforeRetry);
                }
            }

            /// <summary>
            /// The file's name without its folder, with every character other than letters, digits,
            /// '_', '.' and '-' made '_', so that it can name the file in a command (an MCI alias).
            /// </summary>
            public static string GetSafeFileName(string path) =>
                System.Text.RegularExpressions.Regex.Replace(Path.GetFileName(path ?? string.Empty), @"[^A-Za-z0-9_.\-]", "_");

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool TrySearchDelete(
                string folderPath,
                string searchPattern,
                SearchOption searchOption = SearchOption.TopDirectoryOnly,
                Func<string, bool> itemFind = null,
                int maxWaitForAccess = 2000,
                CancellationToken cancel = default)
            {
                // Deletes the items under folderPath that match searchPattern, using the wildcard
                // rules of Directory.Enumerate*, e.g. "*.tmp". The result starts true and becomes
                // false if any TryDelete fails or any exception is raised.
                var success = true;
                try
                {
                    // Folders go first. With AllDirectories, deleting a matching folder removes
                    // its files too, so the file pass that follows does not list them.
                    var folders = Directory.EnumerateDirectories(folderPath, searchPattern, searchOption);
                    foreach (var folder in folders)
                    {
                        if (cancel.IsCancellationRequested)
                            return false;
                        // itemFind, when given, is a further filter on the full path; null means
                        // every match is deleted. Each delete waits for completion and uses the
                        // same budget.
                        if (itemFind is null || itemFind(folder))
                            success &= TryDelete(folder, maxWaitForAccess, true, cancel);
                    }

                    // Files are listed only after the folder pass, so the list reflects the disk
                    // after those deletions.
                    var files = Directory.EnumerateFiles(folderPath, searchPattern, searchOption);
                    foreach (var file in files)
                    {
                        if (cancel.IsCancellationRequested)
                            return false;
                        if (itemFind is null || itemFind(file))
                            success &= TryDelete(file, maxWaitForAccess, true, cancel);
                    }
                }
                catch
                {
                    // A missing folderPath, an invalid pattern or any other listing error yields
                    // false. Items deleted before the error stay deleted.
                    success = false;
                }

                return success;
            }

            /// <summary>
            /// This and the extension checks below never open the file and do not need it to exist.
            /// A path without "." or with an empty extension gives false.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool IsImage(string path)
            {
                if (string.IsNullOrEmpty(path))
                    return false;
                // A "." anywhere, even in a folder name as in "C:\v1.0\file", passes this gate,
                // and GetExtension then decides.
                if (path.IndexOf(".") == -1)
                    return false;

                var extension = Path.GetExtension(path);
                if (string.IsNullOrEmpty(extension))
                    return false;

                // The extension includes its dot and is lowercased, so "photo.JPG" matches ".jpg".
                // A name ending in "." has an empty extension and fails above.
                return new[] {".jpg", ".jpeg", ".gif", ".png", ".bmp", ".tif", ".tiff"}.Contains(extension.ToLower().Trim()); // "svg"は未サポート
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool IsVideo(string path)
            {
                string extension;
                if (string.IsNullOrEmpty(path))
                    return false;
                if (path.IndexOf(".") == -1)
                    return false;
                extension = Path.GetExtension(path);
                // Same gate as IsImage; "clip.MP4" gives true.
                return !string.IsNullOrEmpty(extension) && new[] { ".avi", ".mov", ".asf", ".wmv", ".flv", ".f4v", ".mp4", ".m4v", ".mp4v", ".3gp", ".3g2", ".mpg2", ".mpg", ".mpeg" }.Contains(extension.ToLower().Trim());
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool IsAudio(string path)
            {
                string extension;
                if (String.IsNullOrEmpty(path))
                    return false;
                if (path.IndexOf(".") == -1)
                    return false;
                extension = Path.GetExtension(path);
                // Same pattern; extensions not listed, such as ".m4a" or ".flac", give false.
                return !string.IsNullOrEmpty(extension) && new[] { ".mp3", ".wav", ".wma", ".aac" }.Contains(extension.ToLower().Trim());
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool IsDoc(string path)
            {
                if (string.IsNullOrEmpty(path))
                    return false;
                if (path.IndexOf(".") == -1)
                    return false;

                var extension = Path.GetExtension(path);
                if (string.IsNullOrEmpty(extension))
                    return false;

                // A broad document set that includes every IsOffice extension plus ".pdf" and
                // ".txt", so a true IsPdf or IsText also means a true IsDoc.
                return new[] { ".pdf", ".docx", ".doc", ".rtf", ".txt", ".htm", ".html", ".mht", ".odt", ".xml", ".epub", ".xls", ".xlsx", ".ppt", ".pptx" }.Contains(extension.ToLower().Trim());
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool IsOffice(string path)
            {
                if (string.IsNullOrEmpty(path))
                    return false;
                if (path.IndexOf(".") == -1)
                    return false;

                var extension = Path.GetExtension(path);
                if (string.IsNullOrEmpty(extension))
                    return false;

                // Office-style documents only, a subset of the IsDoc list.
                return new[] { ".docx", ".doc", ".rtf", ".xls", ".xlsx", ".ppt", ".pptx" }.Contains(extension.ToLower().Trim());
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool IsPdf(string path)
            {
                if (string.IsNullOrEmpty(path))
                    return false;
                if (path.IndexOf(".") == -1)
                    return false;

                var extension = Path.GetExtension(path);
                if (string.IsNullOrEmpty(extension))
                    return false;

                // Lowercasing and the ignore-case comparison each on their own accept
                // "REPORT.PDF".
                return string.Equals(extension.ToLower().Trim(), ".pdf", StringComparison.OrdinalIgnoreCase);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool IsText(string path)
            {
                if (string.IsNullOrEmpty(path))
                    return false;
                if (path.IndexOf(".") == -1)
                    return false;

                var extension = Path.GetExtension(path);
                if (string.IsNullOrEmpty(extension))
                    return false;

                // Only ".txt" counts; other text formats such as ".csv" give false.
                return string.Equals(extension.ToLower().Trim(), ".txt", StringComparison.OrdinalIgnoreCase);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool IsUrl(string path)
            {
                if (string.IsNullOrEmpty(path))
                    return false;
                if (path.IndexOf(".") == -1)
                    return false;

                var extension = Path.GetExtension(path);
                if (string.IsNullOrEmpty(extension))
                    return false;

                // Recognises shortcut files by extension only; their content is not read.
                return string.Equals(extension.ToLower().Trim(), ".url", StringComparison.OrdinalIgnoreCase);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool IsMarker(string path)
            {
                if (string.IsNullOrEmpty(path))
                    return false;
                if (path.IndexOf(".") == -1)
                    return false;

                var extension = Path.GetExtension(path);
                if (string.IsNullOrEmpty(extension))
                    return false;

                // ".marker" files, compared ignoring case.
                return string.Equals(extension.Trim().ToLower(), ".marker", StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Decides whether an item should be handled. Excluded extensions give false at once,
            /// and an existing file or folder marked Hidden or System gives false. Everything else
            /// gives true, including a path that does not exist.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool IsManageablePath(string filePath)
            {
                if (string.IsNullOrWhiteSpace(filePath)) return false;

                string extension = (Path.GetExtension(filePath) ?? "").ToLower();

                // The extension list is checked even for paths that do not exist, so "x.part" is
                // rejected before the disk is touched. Names without an extension give "" and
                // pass.
                if (new[] { ".tmp", ".sys", ".com", ".part", ".mpinfo" }.Contains(extension)) {
                    return false;
                }

                //check file path type
                var type = GetPathType(filePath);

                switch (type)
                {
                    case PathType.None:
                        break;

                    case PathType.File:
                        // Reading attributes throws if the item has vanished since GetPathType;
                        // that exception is not caught here.
                        var x = new FileInfo(filePath).Attributes;
                        var isHidden = x.HasFlag(FileAttributes.Hidden);
                        var isSystem = x.HasFlag(FileAttributes.System);
                        if (isHidden) {
                            return false;
                        }
                        return !isSystem;

                    case PathType.Directory:
                        var y = new DirectoryInfo(filePath).Attributes;
                        var isDirectoryHidden = y.HasFlag(FileAttributes.Hidden);
                        var isDirectorySystem = y.HasFlag(FileAttributes.System);
                        if (isDirectoryHidden)
                        {
                            return false;
                        }
                        return !isDirectorySystem;
                }

                // Reached only for PathType.None.
                return true;
            }

            /// <param name="maxWaitForAccess">Wait for read in "max wait" milliseconds, otherwise return false at "maxWaitForAccess" timeout</param>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool TryWaitUntilCanReadFile(string filePath, int maxWaitForAccess = 2000, CancellationToken cancel = default)
            {
                // Polls until the file can be opened read-write with no sharing, which succeeds
                // only when no other handle is open on it; the handle is closed at once.
                if (string.IsNullOrEmpty(filePath))
                    return false;

                // Wait read mode until file can be read between retries
                int waitBeforeRetry = maxWaitForAccess < 0 ? 150 : Math.Max(1, Math.Min(150, maxWaitForAccess));
                var started = DateTime.Now;
                while (true)
                {
                    try
                    {
                        // Write access is requested, so a ReadOnly file, or one without write
                        // rights, never succeeds. The loop then runs until the budget ends, or for
                        // a negative budget until cancellation.
                        using (FileStream fs = File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                        {
                            return true;
                        }
                    }
                    catch
                    {
                    }

                    // Same budget rules as TryDelete: 0 is a single try, a positive value is a
                    // limit in milliseconds from start, and a negative value waits until
                    // cancelled.
                    if (cancel.IsCancellationRequested)
                        return false;
                    if (maxWaitForAccess == 0)
                        return false;
                    if (maxWaitForAccess > 0 && (DateTime.Now - started).TotalMilliseconds >= maxWaitForAccess)
                        return false;

                    Thread.Sleep(waitBeforeRetry);
                }
            }

            /// <summary>
            /// Asynchronously Wait read mode of file until file can be read between retries
            /// </summary>
            /// <param name="maxWaitForAccess">Wait for read in "max wait" milliseconds, otherwise return false at "maxWaitForAccess" timeout</param>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static async Task<bool> TryWaitUntilCanReadFileAsync(string filePath, int maxWaitForAccess = 2000, CancellationToken cancel = default)
            {
                // Runs the blocking wait on a thread-pool thread; the result and any exception
                // come back through the await.
                return await Task.Run(() => TryWaitUntilCanReadFile(filePath, maxWaitForAccess, cancel));
            }

            /// <summary>
            ///     Check the file is accessible for read to process gracefully
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool FileCanRead(string filePath)
            {
                // A single probe that never waits. It is true only when an exclusive read-write
                // open succeeds, and false for a missing file, a file in use, a ReadOnly file or
                // any other error. TryWaitUntilCanReadFile loops on the same open.
                try
                {
                    using (var stream = File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                        stream.Close();
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary> 
            /// Read all the bytes from the file specified 
            /// </summary> 
            /// <param name="filePath">The Path of the file to read</param> 
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static byte[] ReadAllBytes(string filePath)
            {
                byte[] buffer;
                // FileShare.ReadWrite lets the read go ahead while another process holds the file
                // open for writing; the content is whatever is on disk at each read.
                using (var fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The 1 MB buffer is reused, and reading continues until Read returns 0 rather
                    // than relying on the size at open time. An empty file gives an empty array,
                    // never null.
                    buffer = new byte[0x100000];    // 1 Mbyte = 1024 * 1024 
                    using (var memoryStream = new MemoryStream())
                    {
                        int bytesRead;
                        while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0) memoryStream.Write(buffer, 0, bytesRead);
                        return memoryStream.ToArray();
                    }
                }
            }


            /// <summary>
            ///     Saves to the file 
            /// </summary>
            /// <param name="filePath">Path to the file</param>
            /// <param name="data">Data to be written into file</param>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void WriteAllBytes(string filePath, byte[] data)
            {
                // Null data means "no file": an existing file is made writable and deleted, and a
                // missing one is left alone. An empty array is different and creates a zero-length
                // file.
                if (data is null)
                {
                    if (!File.Exists(filePath))
                        return;

                    File.SetAttributes(filePath, FileAttributes.Normal);
                    File.Delete(filePath);
                    return;
                }

                // A bare file name has an empty folder part, so no folder is created and the
                // relative name resolves against the working directory.
                var folderPath = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(folderPath) && !Directory.Exists(folderPath))
                    Directory.CreateDirectory(folderPath);
                
                var written = 0;
                var total = data.Length;
                // FileMode.Create replaces any existing content. Because of FileShare.ReadWrite,
                // other handles can keep reading and writing meanwhile.
                using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                {
                    while (total > 0)
                    {
                        // Writes in slices of at most 1 MB, with written as the offset into data:
                        // 2.5 MB of data becomes writes of 1 MB, 1 MB and 0.5 MB.
                        var size = Math.Min(total, 0x100000); // 1 Mbyte = 1024 * 1024 
                        fileStream.Write(data, written, size);
                        written += size;
                        total -= size;
                    }
                }
            }

            /// <param name="filePath">File path</param> 
            /// <param name="data">Data to be appended into file</param> 
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void AppendBytes(string filePath, byte[] data)
            {
                // Same null rule as WriteAllBytes: null deletes the file instead of appending
                // nothing.
                if (data is null)
                {
                    if (!File.Exists(filePath))
                        return;

                    File.SetAttributes(filePath, FileAttributes.Normal);
                    File.Delete(filePath);
                    return;
                }

                var folderPath = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(folderPath) && !Directory.Exists(folderPath))
                    Directory.CreateDirectory(folderPath);

                // Appends when the file exists, otherwise creates it, so the first append starts a
                // new file.
                using (var fileStream = File.Open(filePath, File.Exists(filePath) ? FileMode.Append : FileMode.CreateNew, FileAccess.Write, FileShare.ReadWrite))
                    fileStream.Write(data, 0, data.Length);
            }

            /// <summary>
            ///     文章をファイルに保存する
            /// </summary>
            /// <param name="filePath">ファイルのパス</param>
            /// <param name="json">保存したいJSON文字列</param>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void WriteAllText(string filePath, string json)
            {
                // Null text writes an empty file rather than deleting one, because null is turned
                // into "" first. Encoding.UTF8.GetBytes adds no byte order mark.
                WriteAllBytes(filePath, Encoding.UTF8.GetBytes(json ?? string.Empty));
            }

            /// <summary>
            /// Read all the texts from the file specified
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static string ReadAllText(string filePath)
            {
                // Uses the shared open of ReadAllBytes; a missing file throws from there.
                byte[] buffer = ReadAllBytes(filePath);
                if (buffer is null)
                    return string.Empty;

                // Decodes as UTF-8; a byte order mark at the start stays in the string as a
                // leading U+FEFF character.
                return Encoding.UTF8.GetString(buffer);
            }

            /// <summary>
            ///     生成されたパスにファイルがあったら、新しいパスを生成する
            /// </summary>
            /// <param name="formatName">生成するパスのフォーマット。{fileName}_{number}でつける</param>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static string GenerateUniqueFilePath(string fullPath, string formatName = "{0}_{1}")
            {
                // Returns fullPath itself when no file has that name. Otherwise it tries
                // "name_1.ext", "name_2.ext" and so on in the same folder until a free name is
                // found, with the name without extension as {0} and the number as {1}.
                string dir = Path.GetDirectoryName(fullPath);
                string ext = Path.GetExtension(fullPath);

                string pathFileNameWithoutExt = Path.GetFileNameWithoutExtension(fullPath);

                // Only files are checked, so a folder with the candidate name does not count as
                // taken.
                for (int i = 1; File.Exists(fullPath); i++)
                {
                    // Example: if "C:\d\report.pdf" and "C:\d\report_1.pdf" both exist, the loop
                    // returns "C:\d\report_2.pdf".
                    fullPath = Path.Combine(dir, string.Format(formatName, pathFileNameWithoutExt, i) + ext);
                }

                return fullPath;
            }

            /// <summary>
            ///     生成されたフォルダにディレクトリがあったら、新しいパスを生成する
            /// </summary>
            /// <param name="formatName">生成するパスのフォーマット。{dirName}_{number}でつける</param>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static string GenerateUniqueDirectoryPath(string fullPath, string formatName = "{0}_{1}")
            {
                // Same scheme for folders: a taken "C:\d\photos" gives "C:\d\photos_1", then "_2"
                // and so on. The whole last segment is {0}, so "v1.0" becomes "v1.0_1".
                string dir = Path.GetDirectoryName(fullPath);
                string pathLast = Path.GetFileName(fullPath);
                string genPath = fullPath;
                for (int i = 1; Directory.Exists(genPath); i++)
                {
                    genPath = Path.Combine(dir, string.Format(formatName, pathLast, i));
                }

                return genPath;
            }

            /// <summary>
            ///     ファイル名に使用できない文字をおきかえる
            /// </summary>
            /// <param name="uncleanFileName">消毒したいファイル名</param>
            /// <param name="replaceString">置き換える文字</param>
            /// <param name="groupReplaced">置き換え対象の文字が連続で続く場合は、1文字にする</param>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static string CleanFileName(string uncleanFileName, string replaceString = "_", bool groupReplaced = false)
            {
                // Null, empty or whitespace-only input is returned unchanged rather than as "".
                if (string.IsNullOrWhiteSpace(uncleanFileName))
                    return uncleanFileName;

                string cleanFileName = uncleanFileName.Trim();

                // Every character Windows rejects in file names, such as "\", "/", ":", "*", "?",
                // quotes, "<", ">", "|" and control characters, is replaced by replaceString,
                // which may be longer than one character or empty.
                char[] invalidChars = Path.GetInvalidFileNameChars();
                
                for (int i = 0; i < invalidChars.Length; i++)
                {
                    char invalidChar = invalidChars[i];
                    cleanFileName = cleanFileName.Replace(invalidChar.ToString(), replaceString);
                }

                // Names longer than 160 characters are cut: Remove(159) keeps the first 159
                // characters, so a 200-character name ends up 159 long. The cut happens before
                // grouping, so grouping can shorten the name further.
                while (cleanFileName.Length > 160)
                    cleanFileName = cleanFileName.Remove(160 - 1);

                // With grouping, runs of the replacement collapse: "a??b" with "_" becomes "a__b"
                // and then "a_b". Runs of that character already present in the input collapse
                // too.
                if (groupReplaced && !string.IsNullOrEmpty(replaceString))
                    while (cleanFileName.Contains(replaceString + replaceString))
                        cleanFileName = cleanFileName.Replace(replaceString + replaceString, replaceString);

                return cleanFileName;
            }

            /// <summary>
            ///     Check the directory has Read/Write permission.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool HasReadWritePermission(string folderPath)
            {
                // Write access is tested only when reading works, by creating and deleting
                // "temp.txt" in the folder; a failure of either step gives false. A file of that
                // name already there is overwritten by File.Create and then deleted.
                var hasReadWrite = HasReadPermission(folderPath);
                if (hasReadWrite)
                {
                    try
                    {
                        // Dispose closes the new handle at once, so the delete on the next line is
                        // not blocked by it.
                        File.Create(Path.Combine(folderPath, "temp.txt")).Dispose();
                        File.Delete(Path.Combine(folderPath, "temp.txt"));
                    }
                    catch (Exception)
                    {
                        hasReadWrite = false;
                    }
                }

                return hasReadWrite;
            }

            /// <summary>
            ///     Check the directory has Read permission.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool HasReadPermission(string folderPath)
            {
                var hasRead = true;
                try
                {
                    // Any() forces the first step of each listing, which throws for a missing
                    // folder or denied access; the items themselves are not used. An empty folder
                    // still counts as readable.
                    Directory.EnumerateFiles(folderPath).Any();
                    Directory.EnumerateDirectories(folderPath).Any();
                }
                catch (Exception)
                {
                    hasRead = false;
                }

                return hasRead;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static string GetVersion(string checkPath)
            {
                string version = "";
                if ( File.Exists( checkPath ) ) {
                    // ProductVersion comes from the file's version resource; a missing file gives
                    // "".
                    version = FileVersionInfo.GetVersionInfo( checkPath ).ProductVersion;
                }

                return version;
            }


            /// <summary>
            /// Returns the executable path stored as the default value of a key under
            /// HKLM\Software\Classes, or "" when the key, its value or the file is missing, or on
            /// any error.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static string IsAcrobatReaderInstalled()
            {
                string value = "";
                try
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(@"Software\Classes\Software\Adobe\Acrobat\Exe"))
                        if (key != null)
                        {
                            var exePath = (string)key.GetValue("");
                            // Quotes are stripped only for the existence check; the stored value,
                            // quotes included, is what gets returned.
                            if (exePath != null && File.Exists(exePath.Replace("\"", "")))
                                value = exePath;
                            key.Close();
                        }
                }
                catch
                {
                    value = "";
                }

                // Logged at trace level through the resolved ILogger; the "?." skips logging when
                // Resolve returns null.
                ServiceLocator.Default.Resolve<ILogger>()?.Trace(
                    $"Acrobat Reader is {(!string.IsNullOrEmpty(value) ? "INSTALLED" : "NOT Installed")}");

                return value;
            }

            /// <summary>
            /// ファイルパスのファイルを比較する
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool FilesContentsAreEqual(string filePath1, string filePath2)
            {
                // Compares two files byte by byte after normalising both paths. Missing files,
                // different lengths and any open or read error give false.
                var equal = false;
                try
                {
                    FileInfo file1 = new FileInfo(GetAbsolutePath(filePath1));
                    FileInfo file2 = new FileInfo(GetAbsolutePath(filePath2));

                    if (!file1.Exists)
                        return false;

                    if (!file2.Exists)
                        return false;

                    // The length check comes first, so files of different sizes are never read.
                    if (file1.Length != file2.Length)
                        return false;


                    // FileShare.Read lets other readers keep the files open, but the open fails
                    // while someone holds either file open for writing, which also yields false
                    // through the catch.
                    using (FileStream fs1 = File.Open(file1.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        using (FileStream fs2 = File.Open(file2.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            equal = StreamsContentsAreEqual(fs1, fs2);
                        }
                    }
                }
                catch
                {
                }

                return equal;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            private static bool StreamsContentsAreEqual(Stream stream1, Stream stream2)
            {
                // Reads both streams in 8 KB chunks and compares each chunk 8 bytes at a time.
                const int bufferSize = 1024 * 8; //8KB
                var buffer1 = new byte[bufferSize];
                var buffer2 = new byte[bufferSize];

                while (true)
                {
                    int count1 = stream1.Read(buffer1, 0, bufferSize);
                    int count2 = stream2.Read(buffer2, 0, bufferSize);

                    // Different read counts count as a difference, and equal counts of 0 mean both
                    // streams ended together.
                    if (count1 != count2)
                        return false;

                    if (count1 == 0)
                        return true;

                    // Rounding up covers a tail shorter than 8 bytes: count1 = 13 gives 2
                    // comparisons, over bytes 0 to 15. The 8 KB buffer is a multiple of 8, so the
                    // last ToInt64 always fits inside it.
                    int iterations = (int)Math.Ceiling((double)count1 / sizeof(long));
                    for (int i = 0; i < iterations; i++)
                        if (BitConverter.ToInt64(buffer1, i * sizeof(long)) != BitConverter.ToInt64(buffer2, i * sizeof(long)))
                            return false;
                }
            }

            /// <summary>
            /// 更新権限を追加
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void TryUpdateFilesAuthorizations(string fullPathFileName)
            {
                // Grants Modify to the built-in Users group on an existing file; a missing file is
                // skipped silently.
                try {
                    if ( File.Exists(fullPathFileName)) {
                        // The group is given by its well-known SID and translated to an account
                        // name for the rule, so it does not depend on the group's localized name.
                        var identity = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null)
                        .Translate(typeof (NTAccount));

                        // The current ACL is read, the Allow rule is added, and the full ACL is
                        // written back, so existing entries stay.
                        FileSecurity fileSecurity = File.GetAccessControl(fullPathFileName);
                        var accRule = new FileSystemAccessRule(identity, FileSystemRights.Modify, AccessControlType.Allow);
                        // This lets all local users read and change the file. An exception is
                        // logged, not thrown.
                        fileSecurity.AddAccessRule(accRule);
                        File.SetAccessControl(fullPathFileName, fileSecurity);
                    }
                } catch ( Exception ex ) {
                    ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                }
            }

            /// <summary>
            /// Calls WinINet InternetSetOption with option 81 and a 4-byte flag of 3 on a null
            /// handle, which applies to the whole process. The returned bool and any Win32 error
            /// are not checked.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void ClearCookies()
            {
                int flag = 3;
                InternetSetOption(IntPtr.Zero, 81, ref flag, 4);
            }
            /// <summary>
            /// P/Invoke declaration. The flag is passed by reference as a 4-byte int, matching the
            /// length of 4 in ClearCookies, and SetLastError keeps the error code readable through
            /// Marshal.GetLastWin32Error.
            /// </summary>
            [DllImport("wininet.dll", EntryPoint = "InternetSetOption", CharSet = CharSet.Auto, SetLastError = true)]

            private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, ref int flag, int dwBufferLength);
            #endregion
        }
    }
}
