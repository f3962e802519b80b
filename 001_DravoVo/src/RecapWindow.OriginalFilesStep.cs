/*
 * Step 2 of the recap window scans the meeting's documents folder on a worker thread and lists the
 * files it finds, all of them selected. A Processing overlay shows while the scan runs. If the
 * scan finds nothing, the window moves straight on to step 1 or step 3, depending on which way the
 * user came. The step 3 button handler waits briefly, then steps back within saveFolders or moves
 * to step 3.
 */
using Newtonsoft.Json;
using DravoVo.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Serialization;
using Path = System.IO.Path;

namespace DravoVo
{
    public partial class RecapWindow : BaseWindow
    {
        async Task GoToStep2Async(bool backward = false)
        {
            try
            {
                // The previous step's source is cancelled before it is replaced, so
                // FileManagerFile objects built on an earlier pass see their token cancelled; the
                // new files get stepToken.
                this.stepCTS?.TryCancel();
                this.stepCTS?.Dispose();
                this.stepCTS = new CancellationTokenSource();
                var stepToken = this.stepCTS.Token;

                this.Processing?.Dispose();
                this.Processing = new Processing("Files");
                this.Processing.SetLabel(LanguageDictionary.Default.GetValue("RecapLoadFiles"));
                // The overlay's token, not stepToken, is what stops the scan below.
                var token = this.Processing.Token;

                this.Step = 2;

                // The folder is read on the UI thread before Task.Run, so the worker lambda
                // captures only a string.
                var documentsFolder = this.recapMeeting.DocumentsFolder;
                var files = await Task.Run<List<FileManagerFile>>(() =>
                {
                    if (token.IsCancellationRequested)
                    {
                        return null;
                    }
                    var list = new List<FileManagerFile>();
                    if (Directory.Exists(documentsFolder))
                    {
                        // The scan is recursive, and only paths that FileUtils.IsManageablePath
                        // accepts are kept; a missing folder gives an empty list, not null.
                        foreach (var path in Directory.GetFiles(documentsFolder, "*.*", SearchOption.AllDirectories))
                        {
                            if (token.IsCancellationRequested)
                            {
                                return null;
                            }
                            if (FileUtils.IsManageablePath(path))
                            {
                                list.Add(new FileManagerFile(stepToken) { FullPath = path, Name = Path.GetFileName(path) });
                            }
                        }
                    }
                    return list;
                });

                // After a cancelled scan, files may be null. Returning here keeps it out of
                // ItemsSource and the Count check. A Cancel on the overlay takes the overlay away;
                // one a newer step put up stays.
                if (token.IsCancellationRequested)
                {
                    if (this.Processing?.Token == token)
                        this.Processing = null;
                    return;
                }

                this.Processing?.Dispose();
                this.Processing = null;

                this.originalFiles.ItemsSource = files;
                this.originalFiles.SelectAll();
                this.selectAllOriginalFilesCheckbox.IsChecked = true;

                // With no files, coming back from step 3 lands on step 1 and going forward skips
                // to step 3, so step 2 is never left showing an empty list.
                if (files.Count <= 0)
                {
                    if (backward)
                    {
                        await GoToStep1Async();
                    }
                    else
                    {
                        await GoToStep3Async(false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and the window falls back to step 1.
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                GoToStep1Async().Forget(true);
            }
        }

        async void SaveStep3Button_Click(object sender, RoutedEventArgs e)
        {
            var b = sender as Button;
            try
            {
                // The button ignores clicks during the 500 ms delay; finally re-enables it on
                // every exit path.
                b.IsHitTestVisible = false;
                await Task.Delay(500);
                // The window may have begun closing during the delay.
                if (this.isClosing)
                {
                    return;
                }
                var backward = Converter.ToBoolean(b.Tag, false);
                // Back first moves up within saveFolders; the step changes only when GoBack
                // returns false.
                if (backward && this.saveFolders.GoBack())
                {
                    return;
                }
                GoToStep3Async(backward).Forget(true);
            }
            catch { }
            finally
            {
                b.IsHitTestVisible = true;
            }
        }
    }
}
