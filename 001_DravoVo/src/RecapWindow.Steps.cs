using NLog;
using Remago.SOLRITRA.EWS;
using DravoVo.Properties;
using DravoVo.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace DravoVo
{
    public partial class RecapWindow : BaseWindow
    {
        private readonly bool skipCountdown;
        private readonly Utils.Meeting recapMeeting;
        private readonly IEnumerable<InkPage> recapPages;
        private CancellationTokenSource stepCTS;

        // The named elements (MyWindow, TimeoutSeconds, the three lists with their select-all boxes,
        // saveFolders, recapIco, recapMessage) are declared by RecapWindow.xaml.

        public static readonly DependencyProperty ProcessingProperty =
            DependencyProperty.Register(nameof(Processing), typeof(Processing), typeof(RecapWindow));

        public Processing Processing
        {
            get { return (Processing)GetValue(ProcessingProperty); }
            set { SetValue(ProcessingProperty, value); }
        }

        public static readonly DependencyProperty StepProperty =
            DependencyProperty.Register(nameof(Step), typeof(int), typeof(RecapWindow),
                new PropertyMetadata(OnStepChanged));

        public int Step
        {
            get { return (int)GetValue(StepProperty); }
            set { SetValue(StepProperty, value); }
        }

        private static void OnStepChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is RecapWindow ns)
            {
                ns.OnStepChanged((int)e.NewValue);
            }
        }

        private DispatcherTimer countDownTimer;
        private void OnStepChanged(int newValue)
        {
            countDownTimer?.Stop();
            // The countdown runs only on step 0 and only when the window wasn't opened over an
            // EndMeetingWindow. Any step change stops a running timer first, so leaving step 0
            // early never lets the timeout fire later.
            if (newValue == 0 && !skipCountdown)
            {
                int seconds = 15;
                TimeoutSeconds.Text = string.Format(LanguageDictionary.Default.GetValue("RecapDeleteCountdown"), seconds.ToString());

                countDownTimer = new DispatcherTimer();
                countDownTimer.Interval = TimeSpan.FromSeconds(1);
                // The text shows the current value before it is decremented, so the user sees 15
                // down to 0, and the step advances on the tick after 0 is shown, about 16 seconds
                // after start.
                countDownTimer.Tick += async (s, ev) =>
                {
                    TimeoutSeconds.Text = string.Format(LanguageDictionary.Default.GetValue("RecapDeleteCountdown"), seconds.ToString());
                    if (seconds > 0)
                    {
                        seconds--;
                    }
                    else
                    {
                        countDownTimer.Stop();
                        // Timeout means the user didn't discard, so the recap loads the pages (all
                        // selected, as step 1 starts) and moves straight on to the file review,
                        // unless the load was cancelled.
                        await LoadPreviewsAsync();
                        if (listPages.ItemsSource != null)
                            await GoToStep2Async();
                    }
                };
                countDownTimer.Start();
            }
        }

        public RecapWindow(Utils.Meeting meeting, IEnumerable<InkPage> pages, int step = 0)
        {
            this.recapMeeting = meeting;
            this.recapPages = pages;
            // Looked up before InitializeComponent, but it is only used afterwards, because
            // TimeoutSeconds exists only once the XAML is loaded.
            var endMeetingWindow = Application.Current.Windows.Cast<Window>().Where(x => x is EndMeetingWindow).Select(x => x as EndMeetingWindow)
                .FirstOrDefault();
            InitializeComponent();
            this.Title = $"{App.Current.OwnerCustomizations.AppName} - {LanguageDictionary.Default.GetValue("RecapTitle")}";
            if (endMeetingWindow is not null)
            {
                skipCountdown = true;
                TimeoutSeconds.Visibility = Visibility.Collapsed;
            }
            // Setting Step to its default of 0 raises no property change, so the countdown has to
            // be started by hand for step 0.
            Step = step;
            if (step == 0)
                OnStepChanged(step);
            this.MakeDragging(null);
        }

        /// <summary>
        /// Awaited by the owner (LayerWindow) when it closes while the recap is open: the running
        /// step stops and the recap closes.
        /// </summary>
        public Task OnClosingAsync()
        {
            stepCTS?.TryCancel();
            Processing?.Dispose();
            Processing = null;
            this.TryClose();
            return Task.CompletedTask;
        }

        protected override void OnUnloaded()
        {
            base.OnUnloaded();
            // Cancel and dispose the pending step work, stop the countdown and release the
            // processing state so nothing touches the window after unload.
            stepCTS?.TryCancel();
            stepCTS?.Dispose();
            countDownTimer?.Stop();
            this.Processing?.Dispose();
            this.Processing = null;
        }

        protected override void OnLoaded()
        {
            base.OnLoaded();
            CenterToMainScreen();

            listPages.ItemTap += ListPages_ItemTap;
            listPages.SelectionChanged += ListPages_SelectionChanged;
            originalFiles.ItemTap += OriginalFiles_ItemTap;
            originalFiles.SelectionChanged += OriginalFiles_SelectionChanged;
            modifiedFiles.ItemTap += ModifiedFiles_ItemTap;
            modifiedFiles.SelectionChanged += ModifiedFiles_SelectionChanged;
            // Step 1 is entered after the list handlers are wired, so the select-all logic in
            // GoToStep1Async reaches a loaded list.
            if (Step == 1)
                GoToStep1Async().Forget(true);
        }

        protected override void OnSizeChanged(SizeChangedEventArgs e)
        {
            base.OnSizeChanged(e);
            if (this.WindowState != WindowState.Maximized)
            {
                // Keep the window centred while it resizes between steps: shift Left by half the
                // width change, e.g. growing from 600 to 800 wide moves Left 100 to the left.
                // Skipped when maximized, where Left and Top don't apply.
                Left = Left - (e.NewSize.Width - e.PreviousSize.Width) / 2;
                Top = Top - (e.NewSize.Height - e.PreviousSize.Height) / 2;
            }
        }

        private async void ButtonGotoStep1_Click(object sender, RoutedEventArgs e)
        {
            await GoToStep1Async();
        }

#if OTHER_VERSION // another version's close: it cancels an UploadPdfProcessing and reads PresentationWindow.LastAbort, which exist nowhere; RecapWindow.Save's SaveAsync saves the recap
        private async void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            //just in case someone put the computer to sleep
            if (DateTimeOffset.Now - DateTimeOffset.FromUnixTimeSeconds(PresentationWindow.LastAbort) < TimeSpan.FromSeconds(30))
            {
                return;
            }
            // Close also stops any PDF upload that is under way before going back to page
            // selection.
            await UploadPdfProcessing.CancelProcessAsync(this.Processing);

            await GoToStep1Async();
        }

#endif
        /// <summary>
        /// Step changes are queued on the dispatcher so they can be awaited from any thread. The
        /// task finishes once the UI has been updated.
        /// </summary>
        private Task GoToStep1Async()
        {
            // The page list is filled once, by RecapWindow.PagesStep's LoadPreviewsAsync (which selects
            // every page).
            if (listPages.ItemsSource == null)
                return LoadPreviewsAsync();
            var tcs = new TaskCompletionSource<object>();
            this.Dispatcher.InvokeAsync(() =>
            {
                //move to step 1
                Step = 1;
                // Step 1 starts with every page selected: the checkbox shows that, and the list
                // selects every page here.
                selectAllPagesCheckbox.IsChecked = true;
                if (listPages.SelectedItems.Count != listPages.Items.Count)
                    listPages.SelectAll();
                tcs.TrySetResult(null);
            });
            return tcs.Task;
        }
        private void ListPages_ItemTap(object sender, TapItemEventArgs e)
        {
            // A tap on an item's own checkbox is left to the checkbox. A tap anywhere else selects
            // the item as the one to preview.
            var overCbx = e.Element.FindRecursiveChild<CheckBoxEx>(null, 1000);
            if (overCbx is null)
            {
                listPages.SelectedItem = e.Element.DataContext as RecapPreview;
                return;
            }
            if (Gesture.IsTapOverElement(listPages, overCbx))
            {
                // The box toggles the item (IsChecked is bound to IsSelected); the list's own flip
                // of the same tap is undone so the tap toggles it once.
                e.Element.IsSelected = !e.Element.IsSelected;
                return;
            }
            listPages.SelectedItem = e.Element.DataContext as RecapPreview;
        }

        private void ListPages_SelectionChanged(object sender, EventArgs e)
        {
            // The select-all box stays in step with the list: checked only when every item is
            // selected. With an empty list, 0 == 0 keeps it checked.
            if (listPages.SelectedItems.Count == listPages.Items.Count)
            {
                selectAllPagesCheckbox.IsChecked = true;
            }
            else
            {
                selectAllPagesCheckbox.IsChecked = false;
            }
        }
        private void SelectAllPagesCheckbox_Click(object sender, RoutedEventArgs e)
        {
            if (this.selectAllPagesCheckbox.IsChecked == true)
            {
                listPages.SelectAll();
            }
            else
            {
                listPages.UnselectAll();
            }
        }

        private async void ButtonGotoStep2_Click(object sender, RoutedEventArgs e)
        {
            (sender as Button).IsEnabled = false;
            try
            {
                await GoToStep2Async();
            }
            catch (Exception ex)
            {
                _ = ex;
            }
            finally
            {
                (sender as Button).IsEnabled = true;
            }

        }
#if OTHER_VERSION // another version of step 2 (EventManagerFile, RecapPreview.File/FindUserInMeeting exist nowhere); RecapWindow.OriginalFilesStep.cs's GoToStep2Async is built
        private Task GoToStep2Async(bool backward = false)
        {

            var tcs = new TaskCompletionSource<object>();
            this.Dispatcher.InvokeAsync(() =>
            {
                // Each step swap cancels and replaces the token of the step before, so late work
                // from an older step can be told apart.
                this.stepCTS?.TryCancel();
                this.stepCTS?.Dispose();
                this.stepCTS = new CancellationTokenSource();

                //move to step 2
                Step = 2;
                var data = new EventManagerFile();
                foreach (var item in listPages.SelectedItems)
                {
                    // Null entries in the selection are skipped, so the review list holds only
                    // real pages.
                    if (item == null)
                    {
                        continue;
                    }
                    data.Add(new FileManagerFile((item as RecapPreview).File, (item as RecapPreview).FindUserInMeeting()));
                }
                originalFiles.ItemsSource = data;
                originalFiles.UnselectAll();
                // Clear the modified list so step 3 builds it fresh from the current pages rather
                // than from an earlier visit.
                modifiedFiles.ItemsSource = null;
                modifiedFiles.UnselectAll();

                //Select the first item
                originalFiles.SelectedIndex = 0;

                tcs.TrySetResult(null);
            });
            return tcs.Task;
        }

#endif
        private void OriginalFiles_ItemTap(object sender, TapItemEventArgs e)
        {
            var overCbx = e.Element.FindRecursiveChild<CheckBoxEx>(null, 1000);
            if (overCbx is null)
            {
                originalFiles.SelectedItem = e.Element.DataContext as FileManagerFile;
                return;
            }
            if (Gesture.IsTapOverElement(originalFiles, overCbx))
            {
                // The box toggles the item (IsChecked is bound to IsSelected); the list's own flip
                // of the same tap is undone so the tap toggles it once.
                e.Element.IsSelected = !e.Element.IsSelected;
                return;
            }
            originalFiles.SelectedItem = e.Element.DataContext as FileManagerFile;
        }

        private void OriginalFiles_SelectionChanged(object sender, EventArgs e)
        {
            if (originalFiles.SelectedItems.Count == originalFiles.Items.Count)
            {
                selectAllOriginalFilesCheckbox.IsChecked = true;
            }
            else
            {
                selectAllOriginalFilesCheckbox.IsChecked = false;
            }
        }

        private void SelectAllOriginalFilesCheckbox_Click(object sender, RoutedEventArgs e)
        {
            if (this.selectAllOriginalFilesCheckbox.IsChecked == true)
            {
                originalFiles.SelectAll();
            }
            else
            {
                originalFiles.UnselectAll();
            }
        }

        private async void ButtonGotoStep3_Click(object sender, RoutedEventArgs e)
        {
            (sender as Button).IsEnabled = false;
            try
            {
                await GoToStep3Async();
            }
            catch (Exception ex)
            {
                _ = ex;
            }
            finally
            {
                (sender as Button).IsEnabled = true;
            }
        }

#if OTHER_VERSION // another version of step 3 (EventManagerFile, ListEntity, OrderByField, InkPage.User exist nowhere); RecapWindow.FilesStep's GoToStep3Async is built
        private Task GoToStep3Async(bool backward = false)
        {
            var tcs = new TaskCompletionSource<object>();
            this.Dispatcher.InvokeAsync(() =>
            {

                this.stepCTS?.TryCancel();
                this.stepCTS?.Dispose();
                this.stepCTS = new CancellationTokenSource();

                //move to step 3
                Step = 3;

                var data = new EventManagerFile();
                foreach (var item in recapPages)
                {
                    // A page already shown in the modified list is not added twice. This list was
                    // cleared when step 2 was entered, so the check only matters on a repeat visit
                    // to step 3 without passing step 2.
                    if (modifiedFiles.Items.Cast<ListEntity>().Any(x => x.ID == item.ID))
                    {
                        continue;
                    }
                    data.Add(new FileManagerFile(item.User.IDEventUser, item.User.UserName, true, Path.Combine(item.User.FolderNameFiles(), item.FileName)));
                }
                // The original files ticked in step 2 are added next to the modified pages, and
                // the sort by modify date mixes the two.
                foreach (var item in originalFiles.SelectedItems)
                {
                    data.Add(item as FileManagerFile);
                }
                data.Sort(OrderByField.DateModify);

                modifiedFiles.ItemsSource = data;
                //By default select all the modified files
                //They will be the one saved as PDF file
                selectAllModifiedFilesCheckbox.IsChecked = true;
                // Everything starts selected because the selected files are the ones saved as PDF.
                modifiedFiles.SelectAll();

                //Select the first item
                if (data?.Count > 0)
                    modifiedFiles.SelectedItem = data[0];

                //Enable the save button event if we started whit an empty list
                saveFolders.ButtonSave.IsEnabled = true;
                tcs.TrySetResult(null);
            });
            return tcs.Task;
        }

#endif
        private void ModifiedFiles_ItemTap(object sender, TapItemEventArgs e)
        {
            var overCbx = e.Element.FindRecursiveChild<CheckBoxEx>(null, 1000);
            if (overCbx is null)
            {
                modifiedFiles.SelectedItem = e.Element.DataContext as FileManagerFile;
                return;
            }
            if (Gesture.IsTapOverElement(modifiedFiles, overCbx))
            {
                // The box toggles the item (IsChecked is bound to IsSelected); the list's own flip
                // of the same tap is undone so the tap toggles it once.
                e.Element.IsSelected = !e.Element.IsSelected;
                return;
            }
            modifiedFiles.SelectedItem = e.Element.DataContext as FileManagerFile;
        }

        private void ModifiedFiles_SelectionChanged(object sender, EventArgs e)
        {
            if (modifiedFiles.SelectedItems.Count == modifiedFiles.Items.Count)
            {
                selectAllModifiedFilesCheckbox.IsChecked = true;
            }
            else
            {
                selectAllModifiedFilesCheckbox.IsChecked = false;
            }
        }

        private void SelectAllModifiedFilesCheckbox_Click(object sender, RoutedEventArgs e)
        {
            if (this.selectAllModifiedFilesCheckbox.IsChecked == true)
            {
                modifiedFiles.SelectAll();
            }
            else
            {
                modifiedFiles.UnselectAll();
            }
        }
#if OTHER_VERSION // another version's save (UploadPdfProcessing, EventManagerFile, Processing.Cancelled/GetDispatcher exist nowhere); the built step 4 is RecapWindow.FolderStep's, the save RecapWindow.Save's SaveAsync
        private async void ButtonGotoStep4_Click(object sender, RoutedEventArgs e)
        {
            // Processing is reused between saves, so its cancelled flag is reset before each new
            // run.
            this.Processing ??= new Processing();
            this.Processing.Cancelled = false;
            var btn = (sender as Button);
            btn.IsEnabled = false;
            try
            {
                // Only the selected files are saved, and the button stays off until processing
                // ends so a second run can't start on top of it.
                await UploadPdfProcessing.ProceedAsync(this, modifiedFiles.ItemsSource as EventManagerFile, recapMeeting, Processing.GetDispatcher());
            }
            finally
            {
                btn.IsEnabled = true;
            }
        }
#endif
    }
}
