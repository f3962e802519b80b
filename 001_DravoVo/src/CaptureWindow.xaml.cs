/*
 * Shows a live camera preview through MediaCapture and lets the user cycle between video capture
 * devices, take a JPEG photo or record an MP4 into the {Temp} folder, then send the result to the
 * whiteboard or discard it. OnLoaded enumerates devices and calls SetCameraIndexAsync, which
 * rebuilds the MediaCapture and its CapturePreview and sizes the preview to the monitor. Each
 * button handler blocks its own button while running, cancels and disposes the previous
 * operationCTS and creates a new one. Callbacks registered on that token restore the live preview
 * or stop recording, so the next button press undoes the previous mode. lastFilePath is written by
 * the shot and video handlers and read by send, back and close, while the ShotButtons, StopButtons
 * and BackButtons panels switch visibility to match the mode.
 */
#region Using Directives

using System;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Artefact.Animation;
using DravoVo.Utils;
using MediaCaptureWPF;
using Windows.Devices.Enumeration;
using Windows.Media.Capture;
using Windows.Media.Devices;
using Windows.Media.MediaProperties;
using Windows.Storage;

#endregion

namespace DravoVo
{
    public partial class CaptureWindow : BaseWindow
    {
        /// <summary>
        /// Replaced on every camera switch; DisposeMediaCapture must run before a new instance is
        /// assigned.
        /// </summary>
        private MediaCapture mediaCapture;
        private CapturePreview preview;
        /// <summary>
        /// Stays null when device enumeration throws, which hides the switch button and leaves the
        /// "no device" text.
        /// </summary>
        private DeviceInformationCollection devices;
        /// <summary>
        /// Index into devices of the active camera, advanced cyclically by CameraSwitch_Click.
        /// </summary>
        private int cameraIndex = 0;
        /// <summary>
        /// One source per user operation; its cancellation callbacks revert whatever that operation
        /// changed, such as the preview source or a running recording.
        /// </summary>
        private CancellationTokenSource operationCTS = null;
        /// <summary>
        /// Path of the most recent photo or recording, which is later sent to the whiteboard or
        /// deleted.
        /// </summary>
        private String lastFilePath = null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public CaptureWindow()
            : base(false)
        {
            this.InitializeComponent();
            // Window title combines the customized application name with the localized capture
            // title.
            this.Title = String.Format("{0} - {1}", ((App)Application.Current).OwnerCustomizations.AppName, LanguageDictionary.Default.GetValue("CaptureTitle"));
            this.MakeDragging();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override async void OnLoaded()
        {
            base.OnLoaded();

            // Forces layout so that ActualHeight values read by SetCameraIndexAsync when sizing
            // the preview are current.
            this.MyWindow.UpdateLayout();

            try
            {
                // On failure the error is logged and devices stays null, which the checks below
                // treat as having no camera.
                devices = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
            }
            catch(Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }

            // Switching only makes sense with two or more cameras.
            CameraSwitch.Visibility = devices != null && devices.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

            if (devices != null && devices.Count > 0)
            {
                await SetCameraIndexAsync(0);
                CamLoadingText.Text = String.Format("{0}...", LanguageDictionary.Default.GetValue("GlobalLoading"));
            }
            else
                CamLoadingText.Text = LanguageDictionary.Default.GetValue("CaptureNoDevice");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnUnloaded()
        {
            DisposeMediaCapture();
            base.OnUnloaded();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnSizeChanged(SizeChangedEventArgs e)
        {
            base.OnSizeChanged(e);
            // Size changes during initial layout do not move the window.
            if (!this.IsLoaded)
                return;
            // Shifts the window by half the growth so it stays centered; for example, a height
            // increase of 100 moves Top up by 50.
            this.Top -= (e.NewSize.Height - e.PreviousSize.Height) / 2;
            this.Left -= (e.NewSize.Width - e.PreviousSize.Width) / 2;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void CameraSwitch_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as FrameworkElement;

            try
            {
                if (button != null)
                    button.IsHitTestVisible = false;

                // Wraps around, so with three devices the index goes 0, 1, 2, 0.
                if (this.cameraIndex == this.devices.Count - 1)
                    this.cameraIndex = 0;
                else
                    this.cameraIndex++;

                await SetCameraIndexAsync(this.cameraIndex);
            }
            catch { }
            finally
            {
                if (button != null)
                    button.IsHitTestVisible = true;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void ButtonCamera_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as FrameworkElement;

            try
            {
                if (button != null)
                    button.IsHitTestVisible = false;

                // Start time used below to keep the captured image on screen for at least 500 ms
                // before the buttons change.
                var startShotTime = DateTime.Now;

                // Requesting cancellation of the previous operation runs its registered callbacks,
                // for example restoring the live preview.
                if (this.operationCTS != null)
                    this.operationCTS.TryCancel();

                if (this.operationCTS != null)
                    this.operationCTS.Dispose();

                this.operationCTS = new CancellationTokenSource();
                var cancel = this.operationCTS.Token;

                // The WinRT calls are blocked on with Result and Wait inside Task.Run, which keeps
                // the waiting off the UI thread.
                await Task.Run(() =>
                {
                    var preferences = StorageFolder.GetFolderFromPathAsync(FileUtils.GetAbsolutePath("{Temp}")).AsTask().Result;
                    var file = preferences.CreateFileAsync(System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetRandomFileName()) + ".jpg", CreationCollisionOption.GenerateUniqueName).AsTask().Result;

                    // Set before the capture, so the path names the created file even if the
                    // capture then fails.
                    this.lastFilePath = file.Path;

                    var imageEncodingProps = ImageEncodingProperties.CreateJpeg();
                    this.mediaCapture.CapturePhotoToStorageFileAsync(imageEncodingProps, file).AsTask().Wait();
                });

                PlayShotEffect();

                // Loads the saved JPEG and shows it in place of the live preview as a still.
                var ll = await ImageUtils.GetBitmapImageFromUriAsync(new Uri(this.lastFilePath), new System.Windows.Size());

                this.CamStream.Source = ll;

                // Registered on the new token so the next operation's cancellation switches the
                // view back to the live preview.
                cancel.Register(() => this.CamStream.Source = this.preview);

                // For example, a capture taking 320 ms waits a further 180 ms; one taking 700 ms
                // gives -200, which Math.Max raises to 1 ms.
                var minTime = 500 - (DateTime.Now - startShotTime).TotalMilliseconds;
                await Task.Delay((int)Math.Max(1, minTime));

                // The window may have begun closing during the awaits; its controls are then left
                // alone.
                if (this.isClosing)
                    return;

                BackButtons.Visibility = Visibility.Visible;
                StopButtons.Visibility = Visibility.Collapsed;
                ShotButtons.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
            finally
            {
                if (button != null)
                    button.IsHitTestVisible = true;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void ButtonVideo_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as FrameworkElement;

            try
            {
                if (button != null)
                    button.IsHitTestVisible = false;

                // After the delay the window may be closing, which is checked before any state
                // changes.
                await Task.Delay(500);

                if (this.isClosing)
                    return;

                if (this.operationCTS != null)
                    this.operationCTS.TryCancel();

                if (this.operationCTS != null)
                    this.operationCTS.Dispose();

                this.operationCTS = new CancellationTokenSource();
                CancellationToken cancel = this.operationCTS.Token;

                await Task.Run(() =>
                {
                    var preferences = StorageFolder.GetFolderFromPathAsync(FileUtils.GetAbsolutePath("{Temp}")).AsTask().Result;
                    StorageFile file = preferences.CreateFileAsync(System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetRandomFileName()) + ".mp4", CreationCollisionOption.GenerateUniqueName).AsTask().Result;

                    lastFilePath = file.Path;

                    MediaEncodingProfile resprop = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.Auto);

                    // Recording starts here and keeps running until the StopRecordAsync callback
                    // registered below fires.
                    mediaCapture.StartRecordToStorageFileAsync(resprop, file).AsTask().Wait();
                });

                // Starts the elapsed-time display and the pulsing border, both of which end when
                // this token is cancelled.
                this.PlayRecEffect(cancel);

                // Any later handler that cancels this token (stop, back or close) stops the
                // recording synchronously inside the cancellation callback.
                cancel.Register(() => this.mediaCapture.StopRecordAsync().AsTask().Wait());

                BackButtons.Visibility = Visibility.Collapsed;
                StopButtons.Visibility = Visibility.Visible;
                ShotButtons.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
            finally
            {
                if (button != null)
                    button.IsHitTestVisible = true;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void ButtonStop_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as FrameworkElement;

            try
            {
                if (button != null)
                    button.IsHitTestVisible = false;

                await Task.Delay(500);

                if (this.isClosing)
                    return;

                // Cancelling the video token stops the recording, the timer and the pulsing border
                // before the still is taken.
                if (this.operationCTS != null)
                    this.operationCTS.TryCancel();

                if (this.operationCTS != null)
                    this.operationCTS.Dispose();

                this.operationCTS = new CancellationTokenSource();
                var cancel = this.operationCTS.Token;

                // Captured before Source is replaced so cancellation can restore it; it is null if
                // the current source is not a CapturePreview.
                var currentPreview = this.CamStream.Source as CapturePreview;

                var preferences = await StorageFolder.GetFolderFromPathAsync(FileUtils.GetAbsolutePath("{Temp}"));
                var file = await preferences.CreateFileAsync(System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetRandomFileName()) + ".jpg", CreationCollisionOption.GenerateUniqueName);

                var imageEncodingProps = ImageEncodingProperties.CreateJpeg();
                // The still frame taken here is only displayed; lastFilePath keeps the recording's
                // path.
                await this.mediaCapture.CapturePhotoToStorageFileAsync(imageEncodingProps, file);

                this.CamStream.Source = await ImageUtils.GetBitmapImageFromUriAsync(new Uri(file.Path), new System.Windows.Size());

                // Registered after the token was created, so it runs when the user presses back or
                // close.
                cancel.Register(() => this.CamStream.Source = currentPreview);

                // Exceptions in this handler are swallowed, so on failure the panels keep their
                // previous visibility.
                BackButtons.Visibility = Visibility.Visible;
                StopButtons.Visibility = Visibility.Collapsed;
                ShotButtons.Visibility = Visibility.Collapsed;
            }
            catch { }
            finally
            {
                if (button != null)
                    button.IsHitTestVisible = true;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void ButtonBack_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as FrameworkElement;

            try
            {
                if (button != null)
                    button.IsHitTestVisible = false;

                await Task.Delay(500);

                if (this.isClosing)
                    return;

                // Cancellation restores the live preview registered by the shot or stop handler.
                if (this.operationCTS != null)
                    this.operationCTS.TryCancel();

                if (this.operationCTS != null)
                    this.operationCTS.Dispose();

                // Starts the deletion of the discarded file without awaiting it, so the UI returns
                // to shot mode at once.
                FileUtils.TryDeleteAsync(lastFilePath, 2000).Forget();

                // Returns to shot mode; StopButtons was already collapsed when BackButtons became
                // visible.
                BackButtons.Visibility = Visibility.Collapsed;
                ShotButtons.Visibility = Visibility.Visible;
            }
            catch { }
            finally
            {
                if (button != null)
                    button.IsHitTestVisible = true;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void ButtonSend_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as FrameworkElement;

            try
            {
                if (button != null)
                    button.IsHitTestVisible = false;

                await Task.Delay(500);

                if (this.isClosing)
                    return;

                // Passes the last file path with a null second element to whatever handles the
                // whiteboard message.
                Messenger.Default.Notify("AppWhiteboardAddElementFromPath", new object[] { lastFilePath, null });
            }
            catch { }
            finally
            {
                if (button != null)
                    button.IsHitTestVisible = true;

                // In finally, so the window closes after sending, after an error, and also after
                // the early return when it is already closing.
                this.TryClose();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            // Disables the whole window instead of one button, since the window is about to close.
            this.IsHitTestVisible = false;

            await Task.Delay(250);

            if (this.isClosing)
                return;

            if (this.operationCTS != null)
                this.operationCTS.TryCancel();

            if (this.operationCTS != null)
                this.operationCTS.Dispose();

            // Discards any unsent capture before closing; cancellation above has already stopped a
            // running recording.
            FileUtils.TryDeleteAsync(lastFilePath, 2000).Forget();

            this.TryClose();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PlayShotEffect()
        {
            try {
                // White flash: the border is shown at full opacity and then faded to zero over 0.5
                // s with a sine ease.
                ShotBorder.BorderBrush = Brushes.White;
                ShotBorder.AutoAlphaCollapsedTo(1.0);
                ShotBorder.AutoAlphaCollapsedTo(0, 0.5, AnimationTransitions.SineEaseOut, 0.0);
                // The shutter sound is played only if camera.wav exists next to the executable.
                string fileAudio = System.AppDomain.CurrentDomain.BaseDirectory + @"\camera.wav";
          
                if (File.Exists(fileAudio))
                {
                    // PlaySync blocks, so it runs on a pool thread and the flash animation is not
                    // held up.
                    Task.Run(() =>
                    {
                        using (SoundPlayer player = new SoundPlayer(fileAudio))
                        {
                            player.PlaySync();
                            player.Dispose();
                        }
                    });
                }
            } catch { }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PlayRecEffect(CancellationToken cancel)
        {
            try
            {
                var startVideoTime = DateTime.Now;

                // Updates the elapsed recording time every 200 ms, formatted as hours, minutes and
                // seconds.
                DispatcherTimer videoTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
                videoTimer.Tick += (sx, ex) => this.TimerText.Text = (DateTime.Now - startVideoTime).ToString(@"hh\:mm\:ss");
                videoTimer.Start();

                ShotBorder.BorderBrush = Brushes.LightCoral;
                // Coral border starts fully transparent so the first pulse fades in.
                ShotBorder.AutoAlphaCollapsedTo(0.0);

                // Declared first so the lambda can refer to itself and restart the pulse after
                // each fade-out.
                Action animation = null;

                animation = () =>
                {
                    if (cancel.IsCancellationRequested)
                        return;

                    // One pulse is a one-second fade-in followed by a one-second fade-out;
                    // cancellation is checked before each half so the loop ends after the token is
                    // cancelled.
                    ShotBorder.AutoAlphaCollapsedTo(1.0, 1.0, AnimationTransitions.SineEaseOut, 0.0).OnComplete((s, p) =>
                    {
                        if (cancel.IsCancellationRequested)
                            return;

                        ShotBorder.AutoAlphaCollapsedTo(0.0, 1.0, AnimationTransitions.SineEaseOut,0.0).OnComplete( (ss, pp) => animation?.Invoke());
                    });
                };

                animation?.Invoke();

                // On cancellation the timer stops and the border is hidden immediately with a
                // zero-length animation.
                cancel.Register(() =>
                {
                    videoTimer.Stop();
                    ShotBorder.AutoAlphaCollapsedTo(0, 0, AnimationTransitions.SineEaseOut, 0.0);
                });
            }
            catch { }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task SetCameraIndexAsync(int index)
        {
            try
            {
                // Nothing to do without devices or with an out-of-range index, which leaves the
                // current capture untouched.
                if (devices == null || devices.Count == 0)
                    return;

                if (index < 0 || index >= devices.Count)
                    return;

                // The previous capture and preview must be released before the device can be
                // opened by a new MediaCapture.
                this.DisposeMediaCapture();

                this.mediaCapture = new MediaCapture();

                var settings = new MediaCaptureInitializationSettings();

                settings.VideoDeviceId = devices[index].Id;
                await this.mediaCapture.InitializeAsync(settings);

                // Only the first VideoRecord format with a non-zero width is used to size the
                // preview control.
                foreach (var props in this.mediaCapture.VideoDeviceController.GetAvailableMediaStreamProperties(MediaStreamType.VideoRecord))
                {
                    var res = props as VideoEncodingProperties;
                    if (res != null && res.Width > 0) {
                        CamStream.Visibility = Visibility.Visible;

                        // The available box is the monitor's working area scaled by FactorDPI,
                        // less a 200 margin and less the window chrome, that is, the window height
                        // minus the camera container height; for example, 1920 by 1080 at factor 1
                        // with 100 of chrome gives 1720 by 780.
                        var mon = System.Windows.Forms.Screen.FromHandle(this.Handle).WorkingArea;
                        var size = ImageUtils.TransformSize(new System.Windows.Size(res.Width, res.Height),
                            new System.Windows.Size(mon.Width * FactorDPI - 200, mon.Height * FactorDPI - 200 - (this.ActualHeight - this.CameraCnt.ActualHeight)), true);

                        this.CamStream.Width = size.Width;
                        this.CamStream.Height = size.Height;
                        this.CamStream.UpdateLayout();
                        break;
                    }
                }

                // The preview can only be built once InitializeAsync has completed; it is assigned
                // as the source before StartAsync begins streaming.
                this.preview = new CapturePreview(this.mediaCapture);
                this.CamStream.Source = this.preview;
                    
                await this.preview.StartAsync();
            }
            catch(Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DisposeMediaCapture()
        {
            try
            {
                // The preview wraps the capture, so it is disposed first, and any error is
                // ignored.
                this.preview?.Dispose();
            }
            catch { }

            // Retries every millisecond until Dispose returns without throwing, and only then
            // clears the field.
            while (this.mediaCapture != null)
            {
                try
                {
                    this.mediaCapture.Dispose();
                    this.mediaCapture = null;
                }
                catch 
                {
                    Thread.Sleep(1);
                }
            }
        }
    }
}
