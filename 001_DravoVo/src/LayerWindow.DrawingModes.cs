using Microsoft.Win32;
using DravoVo.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Ink;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZXing.QrCode;

namespace DravoVo
{
    public partial class LayerWindow : BaseWindow
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void EndDrawing()
        {
            // This guard makes the method idempotent, so "AppDrawingEnded" is sent only once per
            // drawing session.
            if (!isDrawingStart) return;
            isDrawingStart = false;
            Messenger.Default.NotifyAsync("AppDrawingEnded").Forget();
        }

        bool IsEditable
        {
            get => _isEditable;
            set {
                // Assigning the same value does nothing, so the window style is not reset
                // needlessly.
                if (_isEditable == value) return;
                SetEditable(value);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void SetEditable(bool value) {
            _isEditable = value;
            ResetWindowStyle();
            if (value == false)
            {
                // Leaving edit mode also ends any drawing in progress.
                EndDrawing();
            }
        }

        protected bool IsWhiteboard
        {
            get => _isWhiteboard;
            private set {
                if (_isWhiteboard == value) return;

                // The preview of the current page is refreshed while whiteboard mode is still on,
                // before the mode switches.
                if (_isWhiteboard == true) {
                    UpdateCurrentPagePreview(true);
                }

                // Which notification is sent depends on the new value. Both are sent before the
                // state changes, and listeners are informed last through IsWhiteboardChanged.
                if (value == false) {
                    Messenger.Default.Notify("AppDrawingModeStop");
                } else {
                    Messenger.Default.Notify("AppCloseAllToolsWindow");
                }

                SetWhiteboard(value);

                IsWhiteboardChanged?.Invoke(this, value);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void SetWhiteboard(bool value) {
            _isWhiteboard = value;

            pageElements.Visibility = value ? Visibility.Visible : Visibility.Collapsed;

            CloseAllMenu();

            ResetWindowStyle();

            // Every mode change resets the state to FullDraw and then restores it asynchronously
            // without waiting.
            this.WhiteboardState = WhiteboardState.FullDraw;
            RestoreFromStateAsync(false).Forget();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void SetDrawingMode(DrawingMode mode)
        {
            // These defaults are reset before every mode so that settings left by the previous
            // tool do not carry over.
            inkCanvas.DefaultDrawingAttributes.FitToCurve = (false);
            inkCanvas.DefaultDrawingAttributes.StylusTip = (StylusTip.Ellipse);
            switch (mode)
            {
                case DrawingMode.Pen:
                    inkCanvas.EditingMode = InkCanvasEditingMode.Ink;
                    inkCanvas.DefaultDrawingAttributes.IsHighlighter = (false);
                    inkCanvas.DefaultDrawingAttributes.Width = (2);
                    inkCanvas.DefaultDrawingAttributes.Height = (2);
                    SliderSize.Maximum = (50);
                    break;
                case DrawingMode.Marker:
                    inkCanvas.EditingMode = InkCanvasEditingMode.Ink;
                    inkCanvas.DefaultDrawingAttributes.IsHighlighter = (false);
                    inkCanvas.DefaultDrawingAttributes.Width = (10);
                    inkCanvas.DefaultDrawingAttributes.Height = (20);
                    SliderSize.Maximum = (50);
                    break;
                case DrawingMode.Highlighter:
                    inkCanvas.EditingMode = InkCanvasEditingMode.Ink;
                    inkCanvas.DefaultDrawingAttributes.IsHighlighter = (true);
                    inkCanvas.DefaultDrawingAttributes.Width = (20);
                    inkCanvas.DefaultDrawingAttributes.Height = (20);
                    SliderSize.Maximum = (50);
                    break;
                case DrawingMode.Eraser:
                    // The eraser erases by point. Its Width and Height set the eraser size, and
                    // the slider allows up to 100 for it instead of 50.
                    inkCanvas.EditingMode = InkCanvasEditingMode.EraseByPoint;
                    inkCanvas.DefaultDrawingAttributes.Width = (40);
                    inkCanvas.DefaultDrawingAttributes.Height = (40);
                    inkCanvas.DefaultDrawingAttributes.IsHighlighter = (false);
                    SliderSize.Maximum = (100);
                    break;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Cursor CreateCursor(double width, double height, System.Windows.Media.SolidColorBrush brush, System.Windows.Media.Pen pen = null)
        {
            brush.TryFreeze();
            pen.TryFreeze();
            double r = 1d / this.FactorDPI;
            width *= r;
            height *= r;

            DrawingVisual dv = new DrawingVisual();
            // Size is divided by the render DPI scale so the cursor matches the on-screen stroke
            // size. Example: a width of 40 at a scale of 1.5 becomes a bitmap about 26 pixels
            // wide. The cast to int truncates the size, and a size below one pixel gives an empty
            // bitmap.
            RenderTargetBitmap image = new System.Windows.Media.Imaging.RenderTargetBitmap((int)width, (int)height, (96), (96), System.Windows.Media.PixelFormats.Pbgra32);
            // The ellipse radius is reduced by the pen thickness so the outline stays inside the
            // bitmap and is not clipped at the edges.
            double padding = 0;
            if (pen != null) { padding = pen.Thickness; }
            using (DrawingContext dc = dv.RenderOpen())
            {
                dc.DrawEllipse(brush, pen, new System.Windows.Point(width / 2d, height / 2d), width / 2d - padding, height / 2d - padding);
                dc.Close();
            }
            image.Render(dv);

            PngBitmapEncoder pe = new PngBitmapEncoder();
            pe.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
            using (var memoryStream = new System.IO.MemoryStream())
            {
                pe.Save(memoryStream);
                var bytes = memoryStream.ToArray();
                int pngLength = bytes.GetLength(0);
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                {
                    // This writes a one-image cursor header followed by one directory entry, which
                    // is 6 + 16 = 22 bytes. That is why the PNG data offset written below is 22.
                    ms.Write(BitConverter.GetBytes((Int16)0), 0, 2);               // Reserved
                    ms.Write(BitConverter.GetBytes((Int16)2), 0, 2);               // Image type: cursor
                    ms.Write(BitConverter.GetBytes((Int16)1), 0, 2);               // Number of images
                    // The directory always declares 32x32, even though the embedded PNG has the
                    // size computed above.
                    ms.WriteByte((byte)32);                                               // Width: 32 
                    ms.WriteByte((byte)32);                                               // Height: 32 
                    ms.WriteByte((byte)0);                                                //Number of colors in pallete
                    ms.WriteByte((byte)0);                                                 // Reserved 
                    // The hotspot is the centre of the bitmap, so the stroke is centred on the
                    // pointer.
                    ms.Write(BitConverter.GetBytes((Int16)(width / 2d)), 0, 2);    // X Hotspot 
                    ms.Write(BitConverter.GetBytes((Int16)(height / 2d)), 0, 2);               // Y Hotspot 
                    ms.Write(BitConverter.GetBytes(pngLength), 0, 4);      // Size of PNG data 
                    ms.Write(BitConverter.GetBytes(22), 0, 4);      // Offset of PNG data 

                    ms.Write(bytes, 0, pngLength);  // PNG cursor data

                    // The stream is rewound because Cursor reads it from the current position,
                    // which after the writes is the end.
                    ms.Seek(0, System.IO.SeekOrigin.Begin);
                    return new Cursor(ms);
                }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void SetColorBrush(System.Windows.Media.SolidColorBrush colorBrush)
        {
            var color = colorBrush.Color;
            // The alpha comes from the brush's Transparency value rather than from the color's own
            // alpha.
            color.ScA = (float)colorBrush.Opacity;
            inkCanvas.DefaultDrawingAttributes.Color = (color);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void UpdateDrawCursor()
        {
            // Sizes are kept at least 4 so the cursor stays visible and its bitmap is never empty
            // for tiny strokes.
            double w = Math.Max(4, inkCanvas.DefaultDrawingAttributes.Width);
            double h = Math.Max(4, inkCanvas.DefaultDrawingAttributes.Height);
            switch (ApplicationManager.Default.DrawingMode) {
                case DrawingMode.Marker:
                    // The marker allows a narrower cursor, down to 2, while the height keeps the
                    // minimum of 4.
                    w = Math.Max(2, inkCanvas.DefaultDrawingAttributes.Width);
                    inkCanvas.Cursor = CreateCursor(w, h
                                                    , new System.Windows.Media.SolidColorBrush(inkCanvas.DefaultDrawingAttributes.Color)
                                                    , new System.Windows.Media.Pen(System.Windows.Media.Brushes.Gray, 1));
                    break;
                case DrawingMode.Highlighter:
                    var brush2 = new System.Windows.Media.SolidColorBrush(inkCanvas.DefaultDrawingAttributes.Color);
                    // The highlighter cursor is drawn partly transparent to look like the
                    // translucent ink.
                    brush2.Opacity = 0.7;
                    inkCanvas.Cursor = CreateCursor(w, h, brush2, new System.Windows.Media.Pen(System.Windows.Media.Brushes.Gray, 1));
                    break;
                case DrawingMode.Eraser:
                    var brush = new System.Windows.Media.SolidColorBrush(Colors.White);
                    var pen = new System.Windows.Media.Pen(System.Windows.Media.Brushes.Gray, 2.0) { DashStyle = new DashStyle { Dashes = { 2, 2 }, Offset = 1 } };
                    inkCanvas.Cursor = CreateCursor(w, h, brush, pen);
                    break;
                default:
                    inkCanvas.Cursor = CreateCursor(w, h
                                                    , new System.Windows.Media.SolidColorBrush(inkCanvas.DefaultDrawingAttributes.Color)
                                                    , new System.Windows.Media.Pen(System.Windows.Media.Brushes.Gray, 1));
                    break;
            }
            // The container only shows the tool cursor in FullDraw. In other states it falls back
            // to the default cursor.
            drawContainer.Cursor = this.WhiteboardState == WhiteboardState.FullDraw ? inkCanvas.Cursor : null;
        }

#if OTHER_VERSION // rests on AddPressDismissPage, ConcurrentProcesser, LayerWindow.ClearCanvasBackground, Meeting.CommentType, Multilang, SMARTShowMessageAsync ..., which exist nowhere (README)
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        async void ClearCurrentPage(bool confirm = true)
        {
            if (confirm == true) {
                // The buttons are passed as No then Yes, so an OK result means the first button,
                // No, was pressed and nothing is cleared.
                if (await SMARTShowMessageAsync(Multilang.Default.GetLanguageValue("Page_Query_Delete_Current_Page"), "&No", "&Yes", MessageBoxImage.Question) == MessageBoxResult.OK) {
                    return;
                }
            }
            // Clearing the background and adding the delete record run together. SetObjects
            // receives true only if the clear succeeded and a meeting came back.
            var canClearTask = new Task<bool>(() => this.ClearCanvasBackground());
            var addTask = new Task<Meeting>(() => AddPressDismissPage(Meeting.CommentType.Delete));
            ConcurrentProcesser().Start(canClearTask, addTask);
            SetObjects(await canClearTask && (await addTask != null));
        }
#endif

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        async void UpdateQrImage()
        {
            var writer = new ZXing.BarcodeWriter {
                Format = ZXing.BarcodeFormat.QR_CODE,
                Options = new QrCodeEncodingOptions {
                    Width = ((int)QRCodeImage.ActualWidth),
                    Height = ((int)QRCodeImage.ActualHeight),
                    Margin = 2,
                    ErrorCorrection = ZXing.QrCode.Internal.ErrorCorrectionLevel.M
                }
            };

#if OTHER_VERSION // the SMART receivers' API (APIClient, RetrieveSessionId, SMARTMeetingReceiverSSIM) exists nowhere (README)
            var rs = await ServerMeetingManager.Default.APIClient.UpdateSMARTMeetingReceiversSSID(await App.Current.RetrieveSessionId());
            // If the request fails or no receiver has a DesktopID, the result is empty and no code
            // is drawn, since the writer refuses empty text.
            string qrResult = rs.IsOK ? Response<List<SMARTMeetingReceiverSSIM>>.Decode(rs.Message, out var id).Find(itemId => itemId.DesktopID != null)?.ItemSSID ?? string.Empty : string.Empty;
#else
            string qrResult = string.Empty;
#endif
            if (qrResult.Length == 0) { QRCodeImage.Source = null; return; }
            var bitmap = writer.Write(qrResult);
            using (var memory = new System.IO.MemoryStream())
            {
                bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
                memory.Position = 0;
                var bitmapimage = new System.Windows.Media.Imaging.BitmapImage();
                bitmapimage.BeginInit();
                bitmapimage.StreamSource = memory;
                // OnLoad reads the whole image before the stream is disposed at the end of the
                // using block.
                bitmapimage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmapimage.EndInit();
                QRCodeImage.Source = bitmapimage;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void UpdateClientConnection()
        {
            if (ServerMeetingManager.Default.IsRunning) {
#if OTHER_VERSION // ClientMeetingManager.TryConnectToLocalServer exists nowhere (README)
                if (ClientMeetingManager.Default.IsRunning == false) {
                    ClientMeetingManager.Default.TryConnectToLocalServer().Forget();
                }
#endif
            } else if (ClientMeetingManager.Default.ServerUrl?.Contains("127.0.0.1") == true) {
                ClientMeetingManager.Default.StopAsync().Forget();
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void UpdateSyncVisibility()
        {
            bool sync = false;
            if (App.Current.IsWhiteboardActive && ClientMeetingManager.Default.IsConnected) {
                // In the whiteboard, the sync overlay shows while the current meeting's processing
                // step is named "Sync".
                sync = ApplicationManager.Default.CurrentMeeting?.Processing?.Name == "Sync";
            }

            if (sync == false && App.Current.IsWhiteboardActive) {
                // The overlay also shows while the client has started but is not running yet.
                if (ClientMeetingManager.Default.IsStarted && !ClientMeetingManager.Default.IsRunning) {
                    sync = true;
                }
            }

            if (sync)
            {
                syncLayer.Visibility = Visibility.Visible;
            }
            else {
                syncLayer.Visibility = Visibility.Collapsed;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void UpdateConnectionVisibility() {
            bool show = false;
            if (App.Current.IsWhiteboardActive)
            {
                var meeting = ApplicationManager.Default.CurrentMeeting;
                // The connection overlay applies only to non-local meetings where the client runs
                // but is not connected.
                if (meeting != null && meeting.IsLocal == false) {
                    show = !ClientMeetingManager.Default.IsConnected && ClientMeetingManager.Default.IsRunning;
                }
            }

            if (show) {
                connectionLayer.Visibility = Visibility.Visible;
            } else {
                connectionLayer.Visibility = Visibility.Collapsed;
            }
        }
    }
}
