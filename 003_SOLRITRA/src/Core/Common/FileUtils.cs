/*
 * Static helpers for resolving, sanitizing, classifying and reading or writing file paths and
 * files. GetAbsolutePath trims a path, expands brace tokens through ReplaceCustomVariables, asks
 * IsPathRelative whether to anchor it at the application base directory, then normalizes it with
 * Path.GetFullPath. ReplaceCustomVariables in turn uses CleanFileName to make the {Date} value
 * usable inside a path. ReadAllText builds on ReadAllBytes. The Is* methods sort a path into a
 * media kind by lowercase extension only, without touching the file system. No member keeps state,
 * so calls can run in any order.
 */
using System;
using System.IO;
using System.Windows;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SOLRITRA.Core.Common
{
    public class FileUtils
    {
        #region GetAbsolutePath(string path)

        /// <summary>
        /// Get absolute path by relative path.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string GetAbsolutePath(string path)
        {
            // Null, empty or whitespace-only input returns an empty string before any work, which
            // also keeps ReplaceCustomVariables from receiving null.
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;

            string result = string.Empty;

            // Every exception is swallowed. Because result is only assigned by Path.GetFullPath
            // and nothing after that throws, a failure yields an empty string rather than a
            // partial path.
            try
            {
                path = path.Trim();

                //replace values.
                {
                    ReplaceCustomVariables(ref path);
                }

                // Relative paths are resolved against the application base directory, not the
                // process working directory. For example, "{AppFolder}logs\" expands to the base
                // directory plus "logs\", and the trailing separator is then trimmed below.
                if (FileUtils.IsPathRelative(path))
                {
                    result = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
                }
                else
                {
                    result = Path.GetFullPath(path);
                }

                if (string.IsNullOrEmpty(result))
                    return result;

                // Drive roots such as "C:\" keep their separator, because trimming it would leave
                // "C:", which names a drive-relative location instead of the root.
                if (result.EndsWith(":\\") || result.EndsWith(":/"))
                    return result;

                if (result.EndsWith("\\") || result.EndsWith("/"))
                {
                    result = result.Substring(0, result.Length - 1);
                }
            }
            catch { }

            return result;
        }

        #endregion GetAbsolutePath(string path)

        #region ReplaceCustomVariables(ref string value)

        /// <summary>
        /// Replace custom variables to actual path.
        /// {DataDirectory}, {MyDocuments}, {Temp}, ...
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool ReplaceCustomVariables(ref string value)
        {
            // Without any "{" the string is left untouched and false is returned. A null value
            // throws here, so callers must pass a non-null string.
            if (value.IndexOf("{") == -1)
                return false;

            // Set when at least one token is found. Each token is checked and replaced
            // independently, so a string can contain several tokens and every occurrence of each
            // one is substituted.
            bool replaced = false;

            if (value.IndexOf("{DataDirectory}") != -1)
            {
                value = value.Replace("{DataDirectory}", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
                replaced = true;
            }

            // "{CommonDataDirectory}" does not contain "{DataDirectory}" because of the "Common"
            // prefix, so the earlier replacement cannot clash with this one.
            if (value.IndexOf("{CommonDataDirectory}") != -1)
            {
                value = value.Replace("{CommonDataDirectory}", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                replaced = true;
            }

            if (value.IndexOf("{Documents}") != -1)
            {
                value = value.Replace("{Documents}", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
                replaced = true;
            }

            // Alias of {Documents}; both map to the same special folder.
            if (value.IndexOf("{MyDocuments}") != -1)
            {
                value = value.Replace("{MyDocuments}", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
                replaced = true;
            }

            if (value.IndexOf("{Desktop}") != -1)
            {
                value = value.Replace("{Desktop}", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                replaced = true;
            }

            if (value.IndexOf("{UserName}") != -1)
            {
                value = value.Replace("{UserName}", Environment.UserName);
                replaced = true;
            }

            if (value.IndexOf("{AppFolder}") != -1)
            {
                value = value.Replace("{AppFolder}", AppDomain.CurrentDomain.BaseDirectory);
                replaced = true;
            }

            if (value.IndexOf("{Date}") != -1)
            {
                // The current culture's short date can contain "/" or other characters that are
                // invalid in file names. CleanFileName replaces each of them with ".", so the
                // result can form part of a path.
                value = value.Replace("{Date}", FileUtils.CleanFileName(DateTime.Now.ToString("d"), "."));
                replaced = true;
            }

            if (value.IndexOf("{Temp}") != -1)
            {
                value = value.Replace("{Temp}", Path.GetTempPath());
                replaced = true;
            }

            return replaced;
        }

        #endregion ReplaceCustomVariables(ref string value)

        #region IsPathRelative(string path)

        /// <summary>
        /// path가 상대 경로인지 확인합니다.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool IsPathRelative(string path)
        {
            // An empty or null path counts as relative.
            if (string.IsNullOrEmpty(path))
                return true;

            // A ":\" or ":/" after at least one character marks a drive-qualified absolute path. A
            // path that starts with a double backslash is a UNC path and is also absolute.
            // Anything else, including "C:file", counts as relative.
            if (path.IndexOf(":\\") > 0)
                return false;

            if (path.IndexOf(":/") > 0)
                return false;

            return !path.StartsWith("\\\\");
        }

        #endregion IsPathRelative(string path)

        #region CleanFileName(string uncleanFileName, string replaceString = "_")

        /// <summary>
        /// 유효하지 않은 파일이름을 정리 합니다.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string CleanFileName(string uncleanFileName, string replaceString = "_")
        {
            // Null or whitespace input is returned as is, without trimming.
            if (string.IsNullOrWhiteSpace(uncleanFileName))
                return uncleanFileName;

            var result = uncleanFileName.Trim();            

            // Each invalid character is replaced by the whole replaceString, so a multi-character
            // replacement lengthens the result.
            var invalidChars = Path.GetInvalidFileNameChars();
            for (int i = 0; i < invalidChars.Length; i++)
            {
                var ch = invalidChars[i];
                result = result.Replace(ch.ToString(), replaceString);
            }

            // Results longer than 160 characters are cut to their first 159 characters.
            if (result.Length > 160)
                result = result.Remove(159);

            return result;
        }

        #endregion CleanFileName(string uncleanFileName, string replaceString = "_")

        #region ReadAllText

        /// <summary>
        /// Read all text from file.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string ReadAllText(string filePath, CancellationToken cancel = default)
        {
            byte[] bytes = ReadAllBytes(filePath);

            // A missing file gives an empty string instead of null. Existing bytes are decoded as
            // UTF-8.
            if (bytes == null)
                return string.Empty;

            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        #endregion ReadAllText

        #region ReadAllBytes

        /// <summary>
        /// 지정된 파일의 모든 바이트를 읽고 그 내용을 바이트 배열에 저장합니다.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static byte[] ReadAllBytes(string filePath, int bufferSize = 81920)
        {
            // Returns null when the file does not exist, so callers must tell null apart from an
            // empty array.
            if (File.Exists(filePath))
            {
                // FileShare.ReadWrite allows opening a file that another handle is still writing
                // to.
                using (FileStream fsSource = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The array is sized to the file length at open time. The MemoryStream wraps
                    // this array directly, so the copy fills it in place and the same array is
                    // returned.
                    byte[] bytes = new byte[fsSource.Length];

                    using (MemoryStream ms = new MemoryStream(bytes))
                    {
                        fsSource.CopyTo(ms, bufferSize);

                        return bytes;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// 지정된 파일의 모든 바이트를 읽고 그 내용을 바이트 배열에 저장합니다.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static async Task<byte[]> ReadAllBytesAsync(string filePath, int bufferSize = 81920, CancellationToken cancel = default)
        {
            if (File.Exists(filePath))
            {
                using (FileStream fsSource = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Same in-place fill as the synchronous version. The cancellation token is
                    // honoured during the copy.
                    byte[] bytes = new byte[fsSource.Length];

                    using (MemoryStream ms = new MemoryStream(bytes))
                    {
                        await fsSource.CopyToAsync(ms, bufferSize, cancel);

                        return bytes;
                    }
                }
            }

            return null;
        }

        #endregion ReadAllBytes

        #region WriteAllBytes

        /// <summary>
        /// 지정된 바이트를 파일 쓰고 폐쇄합니다.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void WriteAllBytes(string filePath, byte[] data, int bufferSize = 81920)
        {
            // Missing parent folders are created first. A bare file name has no directory part, so
            // it writes to the working directory.
            string dir = Path.GetDirectoryName(filePath);

            // Ensure folder.
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir) == false)
            {
                Directory.CreateDirectory(dir);
            }

            int offset = 0;
            int len = data.Length;

            // FileMode.Create truncates an existing file, so the old content is gone before any
            // bytes are written.
            using (FileStream fsSource = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                // The data is written in chunks of at most 81920 bytes. For example, 200000 bytes
                // are written as 81920, 81920 and 36160. An empty array leaves an empty file.
                while (len > 0)
                {
                    int bytesToWrite = Math.Min(len, 81920);

                    fsSource.Write(data, offset, bytesToWrite);
                    offset += bytesToWrite;
                    len -= bytesToWrite;
                }
            }
        }

        /// <summary>
        /// 지정된 바이트를 파일 쓰고 폐쇄합니다.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static async Task WriteAllBytesAsync(string filePath, byte[] data, int bufferSize = 81920, CancellationToken cancel = default)
        {
            string dir = Path.GetDirectoryName(filePath);

            // Ensure folder.
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir) == false)
            {
                Directory.CreateDirectory(dir);
            }

            int offset = 0;
            int len = data.Length;

            // Cancellation between chunks stops the loop with an exception and leaves a truncated,
            // partially written file, because Create has already cleared the old content.
            using (FileStream fsSource = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {                
                while (len > 0)
                {
                    int bytesToWrite = Math.Min(len, 81920);

                    await fsSource.WriteAsync(data, offset, bytesToWrite, cancel);
                    offset += bytesToWrite;
                    len -= bytesToWrite;
                }
            }
        }

        #endregion WriteAllBytes

        #region IsDoc(string path)

        /// <summary>
        /// Document인지 확인 합니다.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool IsDoc(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            // A dot anywhere is not enough. For "folder.v2\file", GetExtension returns an empty
            // string, so the method returns false.
            if (path.IndexOf(".") == -1)
                return false;

            string ext = Path.GetExtension(path);

            if (string.IsNullOrEmpty(ext))
                return false;

            // GetExtension keeps the leading dot and returns only the last extension, so
            // "report.tar.pdf" matches ".pdf". Lowercasing makes ".PDF" match too.
            string[] filter = new string[] { ".pdf", ".docx", ".doc", ".rtf", ".txt", ".htm", ".html", ".mht", ".odt", ".xml", ".epub", ".xls", ".xlsx", ".ppt", ".pptx" };
            
            if(filter.Contains(ext.ToLower().Trim()) == false)
                return false;

            return true;
        }

        #endregion IsDoc(string path)

        #region IsImage(string path)

        /// <summary>
        /// Image파일인지 확인 합니다.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool IsImage(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            if (path.IndexOf(".") == -1)
                return false;

            string ext = Path.GetExtension(path);

            if (string.IsNullOrEmpty(ext))
                return false;

            // Matched like IsDoc: only the final extension counts, compared in lowercase with its
            // dot.
            string[] filter = new string[] { ".jpg", ".jpeg", ".gif", ".png", ".bmp", ".tif", ".tiff" };
            
            if(filter.Contains(ext.ToLower().Trim()) == false)
                return false;

            return true;
        }

        #endregion IsImage(string path)

        #region IsVideo(string path)

        /// <summary>
        /// Video파일인지 확인 합니다.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool IsVideo(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            if (path.IndexOf(".") == -1)
                return false;

            string ext = Path.GetExtension(path);

            if (string.IsNullOrEmpty(ext))
                return false;

            // Matched the same way as the other classifiers, against this video extension list.
            string[] filter = new string[] { ".avi", ".mov", ".asf", ".wmv", ".flv", ".f4v", ".mp4", ".m4v", ".mp4v", ".3gp", ".3g2", ".mpg2", ".mpg", ".mpeg" };

            if (filter.Contains(ext.ToLower().Trim()) == false)
                return false;

            return true;
        }

        #endregion IsVideo(string path)

        #region IsAudio(string path)

        /// <summary>
        /// Audio파일인지 확인 합니다.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool IsAudio(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            if (path.IndexOf(".") == -1)
                return false;

            string ext = Path.GetExtension(path);

            if (string.IsNullOrEmpty(ext))
                return false;

            // Matched the same way as the other classifiers. Only these four extensions count as
            // audio.
            string[] filter = new string[] { ".mp3", ".wav", ".wma", ".aac" };

            if (filter.Contains(ext.ToLower().Trim()) == false)
                return false;

            return true;
        }

        #endregion IsAudio(string path)
    }
}
