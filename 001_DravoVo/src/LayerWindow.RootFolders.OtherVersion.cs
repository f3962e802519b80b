using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DravoVo.Utils;

namespace DravoVo {
    public partial class LayerWindow : BaseWindow {
#if OTHER_VERSION // rests on AddPageElementsToListAsync, whose copies belong to another element model and stay out (README)
        private async Task AddCropResultAsync(object obj) {
            try {
                Uri uri = obj as Uri;
                if (uri != null) {
                    // The center is read before ClearCrop runs, while the cropped content still
                    // exists; the new element is placed there.
                    Point center = MathExtensions.Center(ControlExtensions.GetBounds(cropElement.Children[0] as ContentControl, cropElement));
                    string fileName = Path.GetFileName(uri.AbsolutePath);
                    ClearCrop();
                    CloseAllMenu();
                    await AddPageElementsToListAsync(fileName, uri, new Point?(center));
                }
            } catch {
            }
        }
#endif

#if OTHER_VERSION // the file manager's root folders: another version's (an obfuscated ua context) that nothing creates (README)
        /// <summary>
        /// Holds the state shared by the file manager's ready and visibility handlers.
        /// </summary>
        private sealed class FileManagerContext {
            public FileManager fmg;
            public DependencyPropertyChangedEventHandler visibilityChanged;
            public FrameworkElement refElement;
            public LayerWindow window;

            internal void OnFileManagerReady(object sx, EventArgs ex) {
                BackgroundFolderContext backgroundContext = new BackgroundFolderContext();
                backgroundContext.owner = this;

                PageScreenshotsPosition position = ApplicationManager.Default.PageScreenshotsPosition;
                // The screenshots folder is added only when screenshots are shown neither inside
                // the file manager nor hidden, so it is never listed twice.
                if (position != PageScreenshotsPosition.InFileManager && position != PageScreenshotsPosition.None) {
                    ua screenshotContext = new ua();
                    screenshotContext.elw = backgroundContext;
                    screenshotContext.meetingScreenshotFolder = fmg.ViewModel.AddRootFolder(ApplicationManager.Default.CurrentMeeting.ScreenshotsFolder, LanguageDictionary.Default.GetValue("FileManagerScreenshotsFolder"), 1, FolderType.Default);
                    if (screenshotContext.meetingScreenshotFolder != null) {
                        fmg.Unloaded += new RoutedEventHandler(screenshotContext.elx);
                    }
                }

                // The backgrounds folder is added after the screenshots folder, and when added it
                // becomes the selected root.
                backgroundContext.backgroundFolder = fmg.ViewModel.AddRootFolder(FileUtils.GetAbsolutePath("{AppFolder}/Backgrounds"), LanguageDictionary.Default.GetValue("BackgroundFolderName"), 2, FolderType.Default);
                if (backgroundContext.backgroundFolder != null) {
                    // Each added folder registers its own Unloaded handler, so only folders that
                    // were actually added are removed when the file manager closes.
                    fmg.Unloaded += new RoutedEventHandler(backgroundContext.OnFileManagerUnloaded);
                    fmg.ViewModel.SelectedRootFolder = backgroundContext.backgroundFolder;
                }
            }

            internal void OnMenuFilesVisibilityChanged(object sx, DependencyPropertyChangedEventArgs ex) {
                if (window.menuFiles.IsVisible) {
                    // The file manager is placed in the host only while the files menu is visible,
                    // and the reference element stops taking hits so clicks reach the menu.
                    window.fmngCnt.Child = fmg;
                    if (refElement != null) {
                        refElement.IsHitTestVisible = false;
                    }
                    return;
                }

                window.fmngCnt.Child = (UIElement) null;
                // Unsubscribing through the stored delegate makes this a one-shot handler: after
                // the first hide, later visibility changes are ignored until a new context
                // subscribes again.
                window.menuFiles.IsVisibleChanged -= visibilityChanged;
                if (refElement != null) {
                    refElement.IsHitTestVisible = true;
                }
            }
        }

        private sealed class BackgroundFolderContext {
            public FileManagerFolder backgroundFolder;
            public FileManagerContext owner;

            internal void OnFileManagerUnloaded(object s2, RoutedEventArgs e2) {
                owner.fmg.ViewModel.RemoveRootFolder(backgroundFolder);
            }
        }
#endif
    }
}
