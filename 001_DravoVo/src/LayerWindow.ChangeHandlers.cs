namespace DravoVo
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Ink;
    using System.Windows.Media;
    using System.Windows.Threading;
    using DravoVo.Utils;

    /// <summary>
    /// Interaction logic for LayerWindow.xaml
    /// </summary>
    public partial class LayerWindow : BaseWindow
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void RedrawPenColorForSameBackgroundColor(Brush backgroundBrush)
        {
            // A loop that runs once and uses break as an early exit. Only a pen colour that would
            // vanish on a black or white background is swapped; any other background leaves the
            // pen unchanged.
            while (true)
            {
                if (backgroundBrush == null)
                {
                    break;
                }

                Color currentInkcanvasSelectedPenColor = this.inkCanvas.DefaultDrawingAttributes.Color;

                // Assumes a SolidColorBrush; any other non-null brush would make this cast throw.
                var brushColor = ((SolidColorBrush)backgroundBrush).Color;

                if (brushColor == Colors.Black)
                {
                    // Current theme demands a black background, so change our selected pen color, if necessary, and update the rainbow control, if necessary.
                    if (currentInkcanvasSelectedPenColor == Colors.Black)
                    {
                        this.inkCanvas.DefaultDrawingAttributes.Color = Colors.White;

                        // Keeps the colour selector index in step with the pen colour that was
                        // swapped in.
                        ApplicationManager.Default.ColorIndex = 4;
                    }

                    break;
                }

                if (brushColor == Colors.White)
                {
                    if (currentInkcanvasSelectedPenColor == Colors.White)
                    {
                        this.inkCanvas.DefaultDrawingAttributes.Color = Colors.Black;
                        ApplicationManager.Default.ColorIndex = 0;
                    }

                    break;
                }

                break;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SetPreviewStroke()
        {
            try
            {
                var resource = Application.GetResourceStream(new Uri("Images/stroke.mpstr", UriKind.Relative));

                if (resource != null)
                {
                    using (var stream = resource.Stream)
                    {
                        var strokes = new System.Windows.Ink.StrokeCollection(stream);

                        strokes.ForEach((stroke) =>
                        {
                            // Pressure and ellipse tip settings are forced so the preview is drawn
                            // the same way as live ink, whatever settings were saved in the stroke
                            // file.
                            stroke.DrawingAttributes.IgnorePressure = false;
                            stroke.DrawingAttributes.StylusTipTransform =
                            Matrix.Identity;
                            stroke.DrawingAttributes.StylusTip = StylusTip.Ellipse;
                            stroke.DrawingAttributes.FitToCurve = true;
                        });

                        this.StrokePreview.Strokes = strokes;
                    }
                }

                // The slider handler is attached even if the preview stroke is missing. If
                // anything earlier throws, the catch swallows it and the handler is never
                // attached.
                this.SliderSize.ValueChanged += SliderSize_ValueChanged;
            }
            catch { }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void Application_PropertyChanged(object s, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(App.IsWhiteboardActive):
                    this.IsWhiteboard = App.Current.IsWhiteboardActive;

                    // A whiteboard opened without a tool (Board, the launcher, the voice command,
                    // a join) picks the pen, as JumpToSlide does: with no tool the window takes
                    // no input, so nothing could draw on it or close it.
                    if (this.IsWhiteboard && ApplicationManager.Default.DrawingMode == DrawingMode.None)
                    {
                        ApplicationManager.Default.DrawingMode = DrawingMode.Pen;
                    }

                    UpdateSyncVisibility();
                    UpdateConnectionVisibility();

                    // Leaving whiteboard mode also dismisses any pending auto-close meeting
                    // prompt.
                    if (!this.IsWhiteboard)
                    {
                        App.Current.CloseWindowAsync<AutoCloseMeetingWindow>(DispatcherPriority.Input, null).Forget();
                    }

                    break;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ApplicationManager_PropertyChanged(object s, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "CurrentDrawingColor":
                    this.SetColorBrush(ApplicationManager.Default.DrawingColor.ColorBrush);

                    var brush = ApplicationManager.Default.DrawingColor.ColorBrush;

                    // The cast assumes the drawing colour brush is a SolidColorBrush; any other
                    // brush type would make this line throw.
                    var color = (brush as SolidColorBrush).Color;
                    // Opacity is folded into the alpha so the stored pen colour keeps the brush's
                    // transparency. For example, an opacity of 0.5 gives ScA 0.5.
                    color.ScA = (float)brush.Opacity;

                    currentPensColors.AddOrUpdate("SMT-Default", color, null);

                    UpdateDrawCursor();
                    this.WhiteboardState = WhiteboardState.FullDraw;

                    break;
                case "DrawingMode":
                    IsEditable = ApplicationManager.Default.DrawingMode != DrawingMode.None;
                    SetDrawingMode(ApplicationManager.Default.DrawingMode);
                    UpdateDrawCursor();
                    this.WhiteboardState = WhiteboardState.FullDraw;

                    // Picking any tool while the whiteboard is hidden and desktop writing is off
                    // opens the whiteboard, because there is nowhere else to draw.
                    if (ApplicationManager.Default.DrawingMode != DrawingMode.None
                        && !this.IsWhiteboard
                        && !ApplicationManager.Default.EnableDesktopWriting)
                    {
                        App.Current.IsWhiteboardActive = true;
                    }

                    break;
                case "HideDesktop":
                    ResetPositionAndDimensions(!App.Current.IsWhiteboardActive);
                    break;
                case nameof(ApplicationManager.HasSolritraAccount):
                    // With an SOLRITRA account the local meeting server is stopped. Without one it is
                    // started again, but only if it is enabled and not already running.
                    if (ApplicationManager.Default.HasSolritraAccount)
                    {
                        ServerMeetingManager.Default.StopAsync().Forget();
                    }
                    else if (ServerMeetingManager.Default.IsActive && !ServerMeetingManager.Default.IsStarted)
                    {
                        ServerMeetingManager.Default.StartAsync().Forget();
                    }

                    break;
                case "UltrasonicSendingEnable":
#if OTHER_VERSION // App.UpdateUltrasonic belongs to another version and stays out (README)
                    App.Current.UpdateUltrasonic(false);
#endif
                    break;
                // A new meeting closes the auto-close prompt and rewires the meeting events. A
                // local meeting starts from an empty board. Colours, history and page drawing are
                // reset for every meeting.
                case "CurrentMeeting":
                    App.Current.CloseWindowAsync<AutoCloseMeetingWindow>(DispatcherPriority.Input, null).Forget();
                    AddCurrentMeetingHandlers();
                    var currentMeeting = ApplicationManager.Default.CurrentMeeting;
                    if (currentMeeting != null && currentMeeting.IsLocal)
                    {
                        ClearWhiteboard();
                    }

                    UpdateSyncVisibility();
                    UpdateConnectionVisibility();
                    UpdateServerQR();
                    ResetDrawingColors();
                    FileManager.ClearHistory();
#if OTHER_VERSION // App.UpdateUltrasonic belongs to another version and stays out (README)
                    App.Current.UpdateUltrasonic(false);
#endif
                    EndCurrentPageDrawing();
                    break;
                case nameof(ApplicationManager.EnableDesktopWriting):
                    // Desktop writing changes the layer window, so the normal ink page is emptied
                    // before the window is rebuilt.
                    if (inkPagesState.TryGetValue("inkNormal", out var inkPage))
                    {
                        inkPage.Clear();
                    }

                    if (!this.IsWhiteboard)
                    {
                        ApplicationManager.Default.DrawingMode = DrawingMode.None;
                    }

                    // Replacing the window would take owned windows down with it, so the first
                    // owned window is detached and kept on top. After the new LayerWindow is
                    // shown, the owned window is reattached to it.
                    var ownedWindow = Application.Current.Windows.Cast<Window>().Where(w => w.Owner is LayerWindow).FirstOrDefault();

                    if (ownedWindow != null)
                    {
                        ownedWindow.Owner = null;
                        ownedWindow.Topmost = true;
                    }

                    this.TryClose();

                    var layerWindow = new LayerWindow();
                    layerWindow.Show();

                    if (ownedWindow != null)
                    {
                        ownedWindow.Owner = layerWindow;
                        ownedWindow.Topmost = layerWindow.Topmost;
                        ownedWindow.Activate();
                    }

                    break;
                case "ScreenBounds":
                    ResetPositionAndDimensions(!App.Current.IsWhiteboardActive);
                    break;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ServerMeetingManager_PropertyChanged(object s, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "IsRunning":
                    UpdateClientConnection();
                    break;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ClientMeetingManager_PropertyChanged(object s, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsConnected" || e.PropertyName == "IsStarted" || e.PropertyName == "IsRunning")
            {
                this.UpdateSyncVisibility();
                this.UpdateConnectionVisibility();
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void ResetDrawingColors()
        {
            ApplicationManager.Default.ColorIndex = 0;

            // Any active tool other than None falls back to Pen, so an eraser or selection tool is
            // not carried into a new meeting.
            switch (ApplicationManager.Default.DrawingMode)
            {
                case DrawingMode.None:
                    break;
                default:
                    ApplicationManager.Default.DrawingMode = DrawingMode.Pen;
                    break;
            }

            if (currentPensColors == null)
            {
                return;
            }

            currentPensColors.Clear();
        }

        #region Sync Meeting

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void AddCurrentMeetingHandlers()
        {
            var meeting = (Meeting)ApplicationManager.Default.CurrentMeeting;

            if (meeting == null)
            {
                return;
            }

            // Each handler is removed before it is added, so calling this again for the same
            // meeting never attaches it twice.
            meeting.SharedConnectionChanged -= Meeting_SharedConnectionChanged;
            meeting.SharedConnectionChanged += Meeting_SharedConnectionChanged;

            meeting.CanWriteChanged -= Meeting_CanWriteChanged;
            meeting.CanWriteChanged += Meeting_CanWriteChanged;

            meeting.Disposing -= Meeting_Disposing;
            meeting.Disposing += Meeting_Disposing;

            meeting.Disposed -= Meeting_Disposed;
            meeting.Disposed += Meeting_Disposed;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void Meeting_Disposing(object sender, CancelEventArgs e)
        {
            // A meeting ends by its Dispose (End meeting, a join of another, the server's
            // Disconnect): the recap runs on the window's thread before Dispose deletes the
            // meeting's folder; a stop off that thread waits for it.
            this.Dispatcher.Invoke(() => ShowAutoMeetingRecapWindow((Meeting)sender));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void Meeting_CanWriteChanged(object sender, EventArgs e)
        {
            // Meeting events can arrive off the UI thread, so the visibility update is marshalled
            // to the dispatcher.
            this.Dispatcher.Invoke(() => UpdateSyncVisibility(), DispatcherPriority.Background);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void Meeting_Disposed(object sender, EventArgs e)
        {
            // Unhooks from the disposed meeting so it does not keep this window alive or call into
            // it.
            var meeting = sender as Meeting;

            if (meeting == null)
            {
                return;
            }

            meeting.SharedConnectionChanged -= Meeting_SharedConnectionChanged;

            meeting.CanWriteChanged -= Meeting_CanWriteChanged;

            meeting.Disposing -= Meeting_Disposing;

            meeting.Disposed -= Meeting_Disposed;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void Meeting_SharedConnectionChanged(object sender, EventArgs e)
        {
            this.Dispatcher.Invoke(() => UpdateClientConnection(), DispatcherPriority.Background);
        }

        #endregion

        #region Auto Save and Restore

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Tuple<bool, List<InkPage>> CurrentMeetingHasData()
        {
            return MeetingHasData(ApplicationManager.Default.CurrentMeeting);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Tuple<bool, List<InkPage>> MeetingHasData(Meeting meeting)
        {
            var meetingFolder = meeting?.PagesFolder;
            // Matches states by the parent of their folder against PagesFolder, where the pages of
            // one meeting share one directory (PagesFolder\Page-<id>). Sorting by folder keeps the
            // page order stable for the recap.
            var states = inkPagesState.Values.Where(s => !string.IsNullOrEmpty(s.StorageFolder) && meetingFolder == Path.GetDirectoryName(s.StorageFolder)).OrderBy(s => s.StorageFolder).ToList();

            // Reports true when more than one ink page state lives under this meeting's folder, or
            // the only state holds data. Otherwise the answer comes from whether the documents
            // folder has any file at any depth. If meeting is null, meetingFolder is null and the
            // fallback reports false.
            return new Tuple<bool, List<InkPage>>((states == null || states.Count <= 1 && states.FirstOrDefault()?.GetHasData() != true) ? Directory.Exists(meeting?.DocumentsFolder) ? Directory.EnumerateFiles(meeting.DocumentsFolder, "*.*", SearchOption.AllDirectories).Any() : false : true, states);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ShowAutoMeetingRecapWindow(Meeting meeting)
        {
            switch (meeting.CreateRecap)
            {
                // A null CreateRecap falls through to the true branch, so a recap is offered
                // unless it was explicitly turned off. The mode passed to RecapWindow is 1 only
                // for an explicit true and 0 for null.
                default:
                case true:
                    var result = MeetingHasData(meeting);
                    if (result.Item1)
                    {
                        if (this.IsWhiteboard)
                        {
                            // Refreshes the preview of the current page so the recap shows the
                            // latest ink.
                            this.UpdateCurrentPagePreview(false);
                        }

                        var window = new RecapWindow(meeting, result.Item2, meeting.CreateRecap.GetValueOrDefault(false) ? 1 : 0) { Owner = this };

                        // The owner's Closing event awaits the recap window's own closing work
                        // while the modal dialog is still open. The handler is removed as soon as
                        // ShowDialog returns, so it cannot fire for a later close.
                        CancelEventHandler ClosingHandler = new CancelEventHandler(async (s, e) =>
                        {
                            await window.OnClosingAsync();
                        });

                        this.Closing += ClosingHandler;

                        window.ShowDialog();

                        this.Closing -= ClosingHandler;
                    }
                    break;
                case false:
                    break;
            }
        }

#if OTHER_VERSION // another copy of the pages' rescale: SaveState and LoadState exist nowhere; ResetPositionAndDimensions calls LayerWindow.ClearResize's OnContainerResized, which rescales strokes and elements (README)
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        bool ResizeInkPages(double newWidth, double newHeight)
        {
            var result = false;

            try
            {
                inkPagesState.ForEach(state =>
                {
                    try
                    {
                        // result ends up holding only the outcome for the last state in iteration
                        // order, because each pass overwrites it. Earlier failures are not
                        // remembered. Each state is saved at the new size and then reloaded from
                        // it; the load runs only if the save succeeded.
                        result = this.SaveState(false, state.Value, state.Value.InkCanvas, new Size(newWidth, newHeight))
                            && this.LoadState(state.Value, state.Value.InkCanvas, new Size(newWidth, newHeight));
                    }
                    catch { }
                });
            }
            catch { }
            finally
            {
                if (result)
                {
                    // The restore runs only when the last state rescaled successfully, and it runs
                    // in finally so that an exception thrown by ForEach itself does not skip it.
                    this.RestoreFromStateAsync(false).Forget(false);
                }
            }

            return result;
        }
#endif
        #endregion

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void StartDrawing()
        {
            this.isDrawingStart = true;
            Messenger.Default.NotifyAsync("AppDrawingStarted").Forget();
        }
    }
}
