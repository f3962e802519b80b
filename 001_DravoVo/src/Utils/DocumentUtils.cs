/*
 * Converts Office documents to PDF by driving Word, Excel or PowerPoint through late-bound COM,
 * and renders PDFs to PNG page images by running mutool.exe from the application's base directory.
 * ConvertDocToPdf picks a converter by file extension. Each Office converter opens the file
 * read-only and exports it to a randomly named PDF in the temp folder, while a window hook hides
 * the application's progress window; it then moves that PDF to the output path and closes and
 * releases its COM objects. ConvertPdfToImages renders pages into a temporary subfolder,
 * optionally asking GetNumberOfPagesInPdf for the total to turn mutool's output into percentages.
 * Cancellation is handled by token callbacks that kill the child process or click a button in the
 * hidden window, and errors are logged and reported as false or zero.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Dynamic;
using System.Text.RegularExpressions;

namespace DravoVo.Utils
{
    /// <summary>
    /// Every member is static and no field is written, so each call keeps its state in locals that
    /// its lambdas capture.
    /// </summary>
    public class DocumentUtils
    {
        /// <summary>
        /// Formatted with "%d" this gives "page%d.png", which mutool expands with each page number,
        /// so the images come out as page1.png, page2.png and so on.
        /// </summary>
        public const string PageNameFormat = "page{0}.png";

        /// <summary>
        /// The Win32 button-click message, sent to the first Button child of a captured progress
        /// window when cancellation is requested.
        /// </summary>
        private const uint BM_CLICK = 0x00F5;
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ConvertDocToPdf(string filePath, string outputPath, CancellationToken cancelToken = new CancellationToken())
        {
            // Anything that is not an existing file returns false; each converter makes the path
            // absolute itself.
            if (FileUtils.GetPathType(filePath) != FileUtils.PathType.File) {
                return false;
            }

            string extension = Path.GetExtension(filePath);
            // Prefix matching sends ".xls", ".xlsx" or ".xlsm" to Excel, ".ppt"/".pptx" to
            // PowerPoint and ".doc"/".docx" to Word.
            if (extension.StartsWith(".xls", StringComparison.OrdinalIgnoreCase)) {
                return ConvertXlsToPdf(filePath, outputPath, cancelToken);
            }
            if (extension.StartsWith(".ppt", StringComparison.OrdinalIgnoreCase)) {
                return ConvertPptToPdf(filePath, outputPath, cancelToken);
            }
            if (extension.StartsWith(".doc", StringComparison.OrdinalIgnoreCase)) {
                return ConvertWordToPdf(filePath, outputPath, cancelToken);
            }
            // A PDF is already in the target format, so this returns true without writing anything
            // to outputPath; any other extension returns false.
            return extension.StartsWith(".pdf", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// quality is passed to mutool as the -r value, and pages is appended unquoted as mutool's
        /// page list; with no pages, mutool draws every page.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ConvertPdfToImages(string filePath, string outputFolder, double quality = 150, string pages = null, IProgress<ProgressStatus> progress = null, CancellationToken cancelToken = new CancellationToken())
        {
            Process proc = null;
            string tempFolder = null;
            try {
                if (cancelToken.IsCancellationRequested) {
                    return false;
                }

                filePath = FileUtils.GetAbsolutePath(filePath);                            
                if (FileUtils.GetPathType(filePath) != FileUtils.PathType.File) {
                    return false;
                }

                // Only digits, N, commas, hyphens and spaces pass, which covers lists such as
                // "1,3-5,N" and keeps other characters out of the unquoted argument.
                if (!string.IsNullOrEmpty(pages) && !Regex.IsMatch(pages, @"^[0-9N,\- ]+$")) {
                    return false;
                }

                // The Replace runs on the whole string, including the leading dot, so a random
                // name "abc12def.xyz" yields the folder "temp_abc12defxyz" inside outputFolder.
                tempFolder = Path.Combine(outputFolder, $".temp_{Path.GetRandomFileName()}".Replace(".", ""));
                if (!Directory.Exists(tempFolder)) {
                    Directory.CreateDirectory(tempFolder);
                }

                // The total is only computed when progress is wanted. With an explicit list, each
                // comma-separated entry counts as one, so "1-5,8" gives 2.
                int totalPages = -1;
                if (progress != null) {
                    if (string.IsNullOrEmpty(pages)) {
                        totalPages = GetNumberOfPagesInPdf(filePath, cancelToken);
                    } else {
                        totalPages = pages.Split(',').Length;
                    }
                }

                if (cancelToken.IsCancellationRequested) {
                    return false;
                }
                // The output pattern is relative, so with WorkingDirectory set to the temp folder
                // every page image lands there and not directly in outputFolder.
                ProcessStartInfo psi = new ProcessStartInfo {
                    FileName = $"{AppDomain.CurrentDomain.BaseDirectory}\\mutool.exe",
                    Arguments = $"draw -F png -r {quality} -i -L -o {string.Format(PageNameFormat, "%d")} \"{filePath}\" {pages}",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    WorkingDirectory = tempFolder
                };

                proc = Process.Start(psi);
                // Below-normal priority keeps the renderer from competing with the calling process
                // for CPU time.
                proc.PriorityClass = ProcessPriorityClass.BelowNormal;
                proc.BeginOutputReadLine();
                
                if (progress != null) {
                    DataReceivedEventHandler readOutput = (sendingProcess, outLine) => {
                        string line = outLine.Data;
                        if (string.IsNullOrEmpty(line)) {
                            return;
                        }
                        // The value parsed is line.LeftToLast(" ").RightToLast(" ") with 0 as the
                        // fallback; lines that give 0 or less, or an unknown total, send no
                        // report. Integer division rounds down: page 3 of 8 reports 300 / 8 = 37.
                        int done = Converter.ToInteger(line.LeftToLast(" ").RightToLast(" "), 0);
                        if (done <= 0 || totalPages <= 0) {
                            return;
                        }
                        progress.Report(new ProgressStatus {
                            Status = filePath,
                            Percentage = (done * 100) / totalPages
                        });
                    };
                    proc.OutputDataReceived += readOutput;
                    // Detaching on cancellation stops further reports once the caller has
                    // cancelled.
                    cancelToken.Register(() => {
                        if (proc != null) {
                            proc.OutputDataReceived -= readOutput;
                        }
                    });
                }
                
                // Killing the process on cancellation is what unblocks WaitForExit below. If the
                // token is already cancelled, Register runs the callback at once.
                cancelToken.Register(() => {
                    Utils.KillProcess(ref proc);
                });

                if (proc != null) {
                    proc.WaitForExit();
                }

                // A cancelled render returns false; the finally block deletes the partial temp
                // folder.
                if (cancelToken.IsCancellationRequested) {
                    return false;
                }
                // The rendered images move from the temp folder into outputFolder, and TryMove's
                // result becomes the return value.
                return FileUtils.TryMove(tempFolder, outputFolder);
            } catch (Exception ex) {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            } finally {
                // Runs on every path once the folder name is set, so the temp folder never
                // outlives the call; the kill covers an exception thrown while mutool was still
                // running.
                if (!string.IsNullOrEmpty(tempFolder)) {
                    FileUtils.TryDelete(tempFolder);
                }
                Utils.KillProcess(ref proc);
            }
            return false;
        }

        /// <summary>
        /// Same flow as the Excel and Word converters: open read-only, export to a temp PDF under a
        /// window hook, move the PDF to outputPath, then close and quit in finally.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ConvertPptToPdf (string filePath, string outputPath, CancellationToken cancelToken = new CancellationToken()) {
            dynamic powerPoint = null;
            dynamic presentation = null;
            string tempFile;

            try {
                filePath = FileUtils.GetAbsolutePath(filePath);
                if (FileUtils.GetPathType(filePath) != FileUtils.PathType.File) {
                    return false;
                }

                Type pp = Type.GetTypeFromProgID("PowerPoint.Application");
                if (pp == null) {
                    return false;
                }

                // Shared by the hook handlers and the cancellation callback; it stays zero until
                // the first PowerPoint window appears and is then set once.
                IntPtr progressWindow = IntPtr.Zero;
                tempFile = Path.Combine(Path.GetTempPath(), $"{Path.GetFileNameWithoutExtension(Path.GetRandomFileName())}.pdf");
                powerPoint = Activator.CreateInstance(pp);
                powerPoint.DisplayAlerts = 1;

                // Arguments are ReadOnly, Untitled and WithWindow, so the presentation opens
                // read-only without a visible window.
                presentation = powerPoint.Presentations.Open(filePath, true, true, false);
                // The range object is handed to ExportAsFixedFormat below as its print range.
                dynamic printRange = presentation.PrintOptions.Ranges.Add(1, 1);

                // Cancelling clicks the first Button inside the captured progress window. If no
                // window has been captured yet, nothing is clicked and the export runs on; the
                // cancellation check afterwards then skips the move.
                cancelToken.Register(() => {
                    if (progressWindow != IntPtr.Zero) {
                        IntPtr button = SystemUtils.FindWindowEx(progressWindow, IntPtr.Zero, "Button", null);
                        if (button != IntPtr.Zero) {
                            SystemUtils.SendMessage((int)button, BM_CLICK, 0u, 0u);
                        }
                    }
                });

                // The hook only spans the blocking export call. Leaving the using block disposes
                // it, so the handlers stop reacting afterwards.
                using (WindowsHook hook = new WindowsHook()) {
                    // The first window created whose process image name contains POWERPNT.EXE is
                    // taken as the progress window and hidden; later windows are ignored.
                    hook.WindowCreated += (sender, e) => {
                        if (progressWindow != IntPtr.Zero) {
                            return;
                        }
                        string processName = SystemUtils.GetProcessImageFileName(e.Handler);
                        if (string.IsNullOrEmpty(processName) == false) {
                            if (processName.Contains("POWERPNT.EXE", StringComparison.OrdinalIgnoreCase)) {
                                progressWindow = e.Handler;
                                SystemUtils.ShowWindow(e.Handler, SystemUtils.ShowWindowCommands.Hide);
                            }
                        }
                    };
                    // Hides the progress window again if PowerPoint reactivates it during the
                    // export.
                    hook.WindowActivated += (sender, e) => {
                        if (e.Handler == progressWindow) {
                            SystemUtils.ShowWindow(e.Handler, SystemUtils.ShowWindowCommands.Hide);
                        }
                    };

                    presentation.ExportAsFixedFormat(tempFile, 2, 2, false, 1, 1, false, printRange, 1, string.Empty, true, true, true, true, false);
                }

                // The move is skipped on cancellation; the return below still requires outputPath
                // to exist, so a failed move shows up as false.
                if (!cancelToken.IsCancellationRequested && File.Exists(tempFile)) {
                    FileUtils.TryMove(tempFile, outputPath, 1000, true, cancelToken);
                }

                return !cancelToken.IsCancellationRequested && File.Exists(outputPath);
            } catch (Exception ex) {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            } finally {
                // The presentation is closed before the application quits, and both are released
                // so no COM reference keeps PowerPoint running after an error or cancellation.
                if (presentation != null) {
                    presentation.GetType().InvokeMember("Close", System.Reflection.BindingFlags.InvokeMethod, null, presentation, null);
                    ReleaseCom(presentation);
                    presentation = null;
                }

                if (powerPoint != null) {
                    powerPoint.GetType().InvokeMember("Quit", System.Reflection.BindingFlags.InvokeMethod, null, powerPoint, null);
                    ReleaseCom(powerPoint);
                    powerPoint = null;
                }
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ConvertXlsToPdf(string filePath, string outputPath, CancellationToken cancelToken = new CancellationToken())
        {
            dynamic excel = null;
            dynamic workbook = null;

            try {                
                filePath = FileUtils.GetAbsolutePath(filePath);
                if (FileUtils.GetPathType(filePath) != FileUtils.PathType.File) {
                    return false;
                }

                // A missing Excel registration makes GetTypeFromProgID return null, so the
                // conversion reports false without starting anything.
                Type ot = Type.GetTypeFromProgID("Excel.Application");
                if (ot == null) {
                    return false;
                }

                IntPtr progressWindow = IntPtr.Zero;
                string tempFinalName = Path.Combine(Path.GetTempPath(), $"{Path.GetFileNameWithoutExtension(Path.GetRandomFileName())}.pdf");
                excel = Activator.CreateInstance(ot);
                excel.Visible = 0;
                excel.DisplayAlerts = 0;

                // The file opens read-only, ignores a read-only recommendation, uses tab as
                // delimiter, is not editable, does not notify and is not added to the recent-files
                // list.
                workbook = excel.Workbooks.Open(filePath, Type.Missing, true, Type.Missing, Type.Missing, Type.Missing, true, Type.Missing, "\t", false, false, Type.Missing, false, 0);
                workbook.Activate();

                cancelToken.Register(() => {
                    if (progressWindow != IntPtr.Zero) {
                        IntPtr button = SystemUtils.FindWindowEx(progressWindow, IntPtr.Zero, "Button", null);
                        if (button != IntPtr.Zero) {
                            SystemUtils.SendMessage((int)button, BM_CLICK, 0u, 0u);
                        }
                    }
                });

                using (WindowsHook hook = new WindowsHook()) {
                    hook.WindowCreated += (sender, e) => {
                        if (progressWindow != IntPtr.Zero) {
                            return;
                        }
                        string processName = SystemUtils.GetProcessImageFileName(e.Handler);
                        if (string.IsNullOrEmpty(processName) == false) {
                            // Same capture rule as for PowerPoint, keyed on EXCEL.EXE.
                            if (processName.Contains("EXCEL.EXE", StringComparison.OrdinalIgnoreCase)) {
                                progressWindow = e.Handler;
                                SystemUtils.ShowWindow(e.Handler, SystemUtils.ShowWindowCommands.Hide);
                            }
                        }
                    };
                    hook.WindowActivated += (sender, e) => {
                        if (e.Handler == progressWindow) {
                            SystemUtils.ShowWindow(e.Handler, SystemUtils.ShowWindowCommands.Hide);
                        }
                    };

                    // Blocks until Excel has written tempFinalName.
                    workbook.ExportAsFixedFormat(0, tempFinalName, 0, true, true, Type.Missing, Type.Missing, false);
                }

                if (!cancelToken.IsCancellationRequested && File.Exists(tempFinalName)) {
                    FileUtils.TryMove(tempFinalName, outputPath, 1000, true, cancelToken);
                }

                return !cancelToken.IsCancellationRequested && File.Exists(outputPath);
            } catch (Exception ex) {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            } finally {
                if (workbook != null) {
                    // Close(false) discards any changes so Excel shows no save prompt before Quit.
                    workbook.GetType().InvokeMember("Close", System.Reflection.BindingFlags.InvokeMethod, null, workbook, new object[] { false });
                    ReleaseCom(workbook);
                    workbook = null;
                }

                if (excel != null) {
                    excel.GetType().InvokeMember("Quit", System.Reflection.BindingFlags.InvokeMethod, null, excel, null);
                    ReleaseCom(excel);
                    excel = null;
                }
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ConvertWordToPdf(string filePath, string outputPath, CancellationToken cancelToken = new CancellationToken())
        {
            dynamic word = null;
            dynamic document = null;
            string tempFile;

            try {                
                filePath = FileUtils.GetAbsolutePath(filePath);
                if (FileUtils.GetPathType(filePath) != FileUtils.PathType.File) {
                    return false;
                }

                // A missing Word registration yields null here and the method returns false.
                Type wt = Type.GetTypeFromProgID("Word.Application");
                if (wt == null) {
                    return false;
                }

                IntPtr progressWindow = IntPtr.Zero;
                tempFile = Path.Combine(Path.GetTempPath(), $"{Path.GetFileNameWithoutExtension(Path.GetRandomFileName())}.pdf");
                word = Activator.CreateInstance(wt);
                word.Visible = false;

                // Opens without conversion confirmation, read-only, outside the recent-files list,
                // reverting any copy already open, invisible, with open-and-repair and without an
                // encoding dialog.
                document = word.Documents.Open(filePath, false, true, false, Type.Missing, Type.Missing, true, Type.Missing, Type.Missing, Type.Missing, Type.Missing, false, true, Type.Missing, true, Type.Missing);
                document.Activate();

                cancelToken.Register(() => {
                    if (progressWindow != IntPtr.Zero) {
                        IntPtr button = SystemUtils.FindWindowEx(progressWindow, IntPtr.Zero, "Button", null);
                        if (button != IntPtr.Zero) {
                            SystemUtils.SendMessage((int)button, BM_CLICK, 0u, 0u);
                        }
                    }
                });

                using (WindowsHook hook = new WindowsHook()) {
                    hook.WindowCreated += (sender, e) => {
                        if (progressWindow != IntPtr.Zero) {
                            return;
                        }
                        string processName = SystemUtils.GetProcessImageFileName(e.Handler);
                        if (string.IsNullOrEmpty(processName) == false) {
                            // Same capture rule as the other converters, keyed on WINWORD.EXE.
                            if (processName.Contains("WINWORD.EXE", StringComparison.OrdinalIgnoreCase)) {
                                progressWindow = e.Handler;
                                SystemUtils.ShowWindow(e.Handler, SystemUtils.ShowWindowCommands.Hide);
                            }
                        }
                    };
                    hook.WindowActivated += (sender, e) => {
                        if (e.Handler == progressWindow) {
                            SystemUtils.ShowWindow(e.Handler, SystemUtils.ShowWindowCommands.Hide);
                        }
                    };

                    document.ExportAsFixedFormat(tempFile, 17, false, 0, 0, 0, 0, 0, true, true, 0, true, true, false);
                }

                if (!cancelToken.IsCancellationRequested && File.Exists(tempFile)) {
                    FileUtils.TryMove(tempFile, outputPath, 1000, true, cancelToken);
                }

                return !cancelToken.IsCancellationRequested && File.Exists(outputPath);
            } catch (Exception ex) {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            } finally {
                if (document != null) {
                    // The first argument, false, closes without saving before Word quits.
                    document.GetType().InvokeMember("Close", System.Reflection.BindingFlags.InvokeMethod, null, document, new object[] { false, Type.Missing, Type.Missing });
                    ReleaseCom(document);
                    document = null;
                }

                if (word != null) {
                    word.GetType().InvokeMember("Quit", System.Reflection.BindingFlags.InvokeMethod, null, word, null);
                    ReleaseCom(word);
                    word = null;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs "mutool info" and reads its output asynchronously until a line starting with
        /// "pages" appears. It returns 0 if the path is not a file, on error or cancellation, or if
        /// no such line arrives before mutool exits.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetNumberOfPagesInPdf(string filePath, CancellationToken token = new CancellationToken()) {
            Process proc = null;
            int numPages = 0;
            try {
                filePath = FileUtils.GetAbsolutePath(filePath);
                if (FileUtils.GetPathType(filePath) == FileUtils.PathType.File) {
                    proc = new Process();
                    proc.StartInfo.FileName = $"{AppDomain.CurrentDomain.BaseDirectory}\\mutool.exe";
                    proc.StartInfo.Arguments = $"info \"{filePath}\"";
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.CreateNoWindow = true;
                    proc.StartInfo.RedirectStandardOutput = true;

                    DataReceivedEventHandler readOutput = null;
                    readOutput = (sendingProcess, outLine) => {
                        string line = outLine.Data;
                        if (string.IsNullOrEmpty(line)) {
                            return;
                        }

                        if (!line.StartsWith("pages", StringComparison.OrdinalIgnoreCase)) {
                            return;
                        }
                        // Substring(7) skips the first seven characters, so "pages: 12" leaves
                        // "12" for ExtractNumber.
                        numPages = (line.Substring(7)).ExtractNumber();

                        // Once the count is known the handler detaches and kills mutool, which
                        // lets WaitForExit return without waiting for the rest of the output.
                        if (proc != null) {
                            proc.OutputDataReceived -= readOutput;
                            Utils.KillProcess(ref proc);
                        }
                    };
                    proc.OutputDataReceived += readOutput;
                    proc.Start();
                    proc.BeginOutputReadLine();
                    // Registered after Start so the kill has a running process; cancelling
                    // unblocks WaitForExit and leaves numPages at 0.
                    token.Register(() => {
                        Utils.KillProcess(ref proc);
                    });
                    proc.WaitForExit();
                }
            } catch (Exception ex) {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            } finally {
                Utils.KillProcess(ref proc);
            }
            return numPages;
        }

        /// <summary>
        /// Calls ReleaseComObject until the count reaches zero, dropping every wrapper reference so
        /// the Office process can exit. Non-COM objects are skipped and exceptions are swallowed so
        /// the callers' finally blocks carry on. Setting o to null clears only this copy; callers
        /// null their own variables.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ReleaseCom(object o)
        {
            try
            {
                if (Marshal.IsComObject(o))
                {
                    while (Marshal.ReleaseComObject(o) > 0) { }
                }
            }
            catch
            {
            }
            finally
            {
                o = null;
            }
        }
    }
}
