/*
 * Drives the pages step of the recap window. LoadPreviewsAsync puts up a Processing overlay,
 * builds the list of page previews and screenshots on a worker thread, then binds that list to
 * listPages with every item selected. The Previous and Next handlers block repeat clicks for half
 * a second and then move to step 1 or step 2 unless the window is closing. DelayedClose disposes
 * the overlay and closes the window after a short pause. The overlay, its token and the isClosing
 * flag are shared between these paths.
 */
using DravoVo.Utils;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DravoVo
{
    /// <summary>
    /// Logique d'interaction pour RecapWindow.xaml
    /// </summary>
    public partial class RecapWindow : BaseWindow
    {
        /// <summary>
        /// Hit testing on the button is off during the 500 ms wait so that repeated clicks cannot
        /// start several transitions; any exception is swallowed, and the finally block turns hit
        /// testing back on.
        /// </summary>
        private async void PreviousButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            try
            {
                try
                {
                    button.IsHitTestVisible = false;
                    await Task.Delay(500);
                    if (!isClosing)
                    {
                        GoToStep1Async().Forget(true);
                    }
                }
                catch
                {
                }
            }
            finally
            {
                button.IsHitTestVisible = true;
            }
        }

        private async void DelayedClose()
        {
            // The whole window stops taking input during the 250 ms wait, and the overlay is
            // disposed and TryClose called only if no close is already under way.
            IsHitTestVisible = false;
            await Task.Delay(250);
            if (!isClosing)
            {
                Processing?.Dispose();
                Processing = null;
                this.TryClose();
            }
        }

        private async Task LoadPreviewsAsync()
        {
            try
            {
                // The previous step source is cancelled and replaced, while the worker below
                // watches the token of the new Processing overlay rather than stepCTS.
                stepCTS?.TryCancel();
                stepCTS?.Dispose();
                stepCTS = new CancellationTokenSource();
                Processing?.Dispose();
                Processing = new Processing("Pages");
                Processing.SetLabel(LanguageDictionary.Default.GetValue("RecapLoadPages"));
                // The folder and the token are read here on the UI thread and captured by the
                // worker lambda.
                string screenShotFolder = recapMeeting.ScreenshotsFolder;
                CancellationToken token = Processing.Token;
                Step = 1;
                List<RecapPreview> previews = await Task.Run<List<RecapPreview>>(() =>
                {
                    if (token.IsCancellationRequested)
                    {
                        return null;
                    }
                    List<RecapPreview> list = new List<RecapPreview>();
                    int pageNumber = 0;
                    int index = 0;
                    // Example: two pages, the first with two matching screenshots, give P1 -
                    // Screenshot 1 (Index 1), P1 - Screenshot 2 (Index 2), P1 - Preview (Index 3)
                    // and P2 - Preview (Index 4). Index runs over the whole list, while pageNumber
                    // counts pages.
                    foreach (InkPage recapPage in recapPages)
                    {
                        if (token.IsCancellationRequested)
                        {
                            return null;
                        }
                        pageNumber++;
                        if (!string.IsNullOrEmpty(screenShotFolder) && System.IO.Directory.Exists(screenShotFolder))
                        {
                            // A screenshot belongs to a page when its file name matches
                            // screenshot-*-page- followed by that page's Key.
                            string[] files = System.IO.Directory.GetFiles(screenShotFolder, "screenshot-*-page-" + recapPage.Key + ".png");
                            if (files != null && files.Length != 0)
                            {
                                int screenshotNumber = 0;
                                foreach (string imagePath in files)
                                {
                                    if (token.IsCancellationRequested)
                                    {
                                        return null;
                                    }
                                    screenshotNumber++;
                                    index++;
                                    list.Add(new RecapPreview
                                    {
                                        ImagePath = imagePath,
                                        Name = "P" + pageNumber + " - Screenshot " + screenshotNumber,
                                        Index = index
                                    });
                                }
                            }
                        }
                        // A preview entry is added for every page, whether or not preview.jpg
                        // exists in its storage folder.
                        string previewPath = System.IO.Path.Combine(recapPage.StorageFolder, "preview.jpg");
                        index++;
                        list.Add(new RecapPreview
                        {
                            ImagePath = previewPath,
                            Name = "P" + pageNumber + " - Preview",
                            Index = index
                        });
                    }
                    // With no pages, a white 1920x1080 image is written to a randomly named .jpg
                    // in the temp folder so that the list is never empty; its Index is left unset.
                    if (list.Count <= 0)
                    {
                        byte[] bytes = ImageUtils.BitmapSourceToByte(ImageUtils.CreateEmtpyBitmapSource(1920, 1080, Colors.White));
                        string text = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetRandomFileName()) + ".jpg");
                        FileUtils.WriteAllBytes(text, bytes);
                        list.Add(new RecapPreview
                        {
                            ImagePath = text,
                            Name = "P1 - Preview"
                        });
                    }
                    return list;
                });
                // Checked again on the UI thread so a load cancelled during the await does not
                // overwrite the list. A Cancel on the overlay takes the overlay away; one a newer
                // step put up stays.
                if (token.IsCancellationRequested)
                {
                    // Only the reference is dropped here, with no Dispose call.
                    if (Processing?.Token == token)
                        Processing = null;
                    return;
                }
                Processing?.Dispose();
                Processing = null;
                // The list is bound, all items are selected, and the select-all checkbox is ticked
                // to match.
                listPages.ItemsSource = previews;
                listPages.SelectAll();
                selectAllPagesCheckbox.IsChecked = true;
            }
            catch (Exception exception)
            {
                // Failures are only logged, and only when a logger can be resolved.
                ILogger logger = ServiceLocator.Default.Resolve<ILogger>();
                logger?.Error(exception);
            }
        }

        private async void NextButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            try
            {
                try
                {
                    button.IsHitTestVisible = false;
                    await Task.Delay(500);
                    if (!isClosing)
                    {
                        // The flag passed to step 2 comes from the button's Tag converted to a
                        // boolean, with false given as the fallback.
                        GoToStep2Async(Converter.ToBoolean(button.Tag, false)).Forget(true);
                    }
                }
                catch
                {
                }
            }
            finally
            {
                button.IsHitTestVisible = true;
            }
        }
    }
}
