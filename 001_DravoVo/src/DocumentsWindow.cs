/*
 * Lets the user drag the window by pressing the left button on any part that is not a button, list
 * item, text box or scrollable viewer. A press starts a global MouseHook, and each hooked move
 * calls SetWindowPos so the grab point stays under the cursor. OnLoaded must run first, because it
 * stores the window handle and DPI factor that the move step reads. Release, unload or a cancelled
 * move all end in ClearDrag, which drops the capture and disposes the hook.
 */
using DravoVo.Utils;
using DravoVo.TouchUtils;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;

namespace DravoVo
{
    /// <summary>
    /// DocumentsWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    /// <remarks>
    /// BaseWindow에서 상속. 큰틀은 유사.<br/>
    /// ㅁ Define: 자료 이동.
    /// </remarks>
    public partial class DocumentsWindow : BaseWindow
    {
        #region - Members -

        /// <summary>
        /// Together these flags make SetWindowPos change only the position; with SWP_NOSIZE the
        /// zero width and height passed are ignored.
        /// </summary>
        private const int SWP_NOSIZE = 0x0001;
        private const int SWP_NOZORDER = 0x0004;
        private const int SWP_NOOWNERZORDER = 0x0200;

        private bool isDown = false;            // 마우스 다운 상태.
        private Point windowPosition;            // 메인윈도우 위치
        private IntPtr handle = IntPtr.Zero;         // 메인윈도우 핸들
        private double factorDPI = 1.0;     // Dpi 정보
        MouseHook mouseHook;

        #endregion

        #region - Constructors -

        public DocumentsWindow()
        {
            InitializeComponent();

            Title = string.Format("{0} - {1}", App.Current.OwnerCustomizations.AppName, LanguageDictionary.Default.GetValue("DocumentsTitle"));
        }

        #endregion

        #region - Override -

        /// <summary>
        /// OnLoaded (Override)
        /// </summary>
        protected override void OnLoaded()
        {
            base.OnLoaded();

            MousePointerDevice.RegisterEvents(this);
            // SetWindowPos needs this native handle, and the handle is read after load so that it
            // belongs to the shown window.
            handle = new WindowInteropHelper(this).Handle;           // 핸들 기억.
            factorDPI = this.GetDpiFactor();
        }

        /// <summary>
        /// OnUnloaded (Override).
        /// </summary>
        protected override void OnUnloaded()
        {
            ClearDrag();

            base.OnUnloaded();
        }
        
        public Task<bool> SelectFileAsync(string selectedFile)
        {
            return FileManager.SelectFileAsync(selectedFile);
        }

        /// <summary>
        /// PreviewMouseLeftButtonDown (Override).
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // This is the cursor offset inside the window, kept so the same spot stays under the
            // cursor while dragging.
            windowPosition = e.GetPosition(this);       // 메인윈도우 위치.
            isDown = true;

            // A hook left from an earlier press is removed first, so at most one hook feeds
            // Hook_MouseMoveEvent.
            if (mouseHook != null)
            {
                mouseHook.MouseMove -= Hook_MouseMoveEvent;
                mouseHook.Dispose();                // Dispose
                mouseHook = null;
            }

            DependencyObject source = e.OriginalSource as DependencyObject;

            if (source != null)
            {
                // 버튼, 목록 항목, 입력창 위에서는 이동하지 않음
                if (source.FindRecursiveParent<ButtonBase>(null, 20, true) != null)
                    return;

                if (source.FindRecursiveParent<ListBoxItem>(null, 20, true) != null)
                    return;

                if (source.FindRecursiveParent<TextBox>(null, 20, true) != null)
                    return;

                // Scroll viewers are searched up to 30 levels up, and only one that can actually
                // scroll blocks the drag.
                ScrollViewer scrollViewer = source.FindRecursiveParent<ScrollViewer>(null, 30, true);

                if (scrollViewer != null && scrollViewer.IsScrollable())
                    return;
            }

            // The early returns above also skip the base call, so presses on controls start no
            // hook at all.
            mouseHook = new MouseHook();
            mouseHook.MouseMove += Hook_MouseMoveEvent;
            mouseHook.Start();

            base.OnPreviewMouseLeftButtonDown(e);
        }

        /// <summary>
        /// PreviewMouseLeftButtonUp (Override).
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            ClearDrag();

            base.OnPreviewMouseLeftButtonUp(e);
        }

        #endregion

        /// <summary>
        /// Hook Mouse 'MouseMove' Event.
        /// </summary>
        private void Hook_MouseMoveEvent(object sender, HookMouseEvent e)
        {
            if (!isDown)
                return;

            // Any exception in the hook callback is swallowed so it does not escape into the
            // hook's caller.
            try
            {
                // The hook can keep reporting moves after the button is up, so the drag is ended
                // here too.
                if (Mouse.LeftButton != MouseButtonState.Pressed || this.IsDisposed())
                {
                    isDown = false;
                    ClearDrag();
                    return;
                }

                if (!this.IsMouseCaptured)
                {
                    IInputElement captured = Mouse.Captured;

                    // A Thumb holding capture means a slider or scroll bar is being dragged, so
                    // the window move gives way to it.
                    if (captured != null && captured != this && captured is Thumb)
                    {
                        isDown = false;
                        ClearDrag();
                        return;
                    }
                }

                Point p = this.PointToScreen(windowPosition);

                if (!this.IsMouseCaptured)
                {
                    // 작은 거리이동 무시
                    if (Math.Abs(p.X - e.Point.X) < 8.0 && Math.Abs(p.Y - e.Point.Y) < 8.0)
                        return;

                    this.CaptureMouse();
                }

                // Multiplies by FactorDPI and divides by factorDPI; when both are 1.0, a cursor at
                // (500,300) with a press offset of (100,50) puts the window at (400,250).
                SystemUtils.SetWindowPos(handle, 0, (int)((e.Point.X * FactorDPI - windowPosition.X) / factorDPI),
                                                    (int)((e.Point.Y * FactorDPI - windowPosition.Y) / factorDPI),
                                                    0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOOWNERZORDER);
            }
            catch { }
        }

        /// <summary>
        /// Can run more than once; later calls only reset the flag and capture, because the hook is
        /// already null.
        /// </summary>
        private void ClearDrag()
        {
            isDown = false;
            this.ReleaseMouseCapture();

            if (mouseHook != null)
            {
                mouseHook.MouseMove -= Hook_MouseMoveEvent;
                mouseHook.Dispose();                // Dispose
            }

            mouseHook = null;
        }

        /// <summary>
        /// '닫기' 버튼 눌렀을 경우.
        /// </summary>
        private async void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            // Blocks further clicks during the 250 ms delay, then closes unless closing has
            // already begun.
            IsHitTestVisible = false;

            await Task.Delay(250);

            if (!isClosing)
                this.TryClose();
        }
    }           // End of class.
}           // End of namespace.
