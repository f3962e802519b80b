// Stand-in for CefSharp.Wpf's ChromiumWebBrowser and the CefSharp types that 001_DravoVo's WebBrowserControl calls
// (not served; a browser engine is not rebuilt). Cef.Initialize starts no engine, so the browser is a plain, empty
// control that keeps its address, loads nothing and has no page (GetBrowser() is null, no history, never loading).
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace CefSharp
{
    public enum LogSeverity { Default, Verbose, Info, Warning, Error, Disable = 99 }

    [Flags]
    public enum CefEventFlags
    {
        None = 0, CapsLockOn = 1, ShiftDown = 2, ControlDown = 4, AltDown = 8,
        LeftMouseButton = 16, MiddleMouseButton = 32, RightMouseButton = 64
    }

    public enum MouseButtonType { Left, Middle, Right }

    public struct MouseEvent
    {
        public MouseEvent(int x, int y, CefEventFlags modifiers)
        {
            X = x;
            Y = y;
            Modifiers = modifiers;
        }

        public int X { get; }
        public int Y { get; }
        public CefEventFlags Modifiers { get; }
    }

    public class CefSettings
    {
        public LogSeverity LogSeverity { get; set; }
        public string CachePath { get; set; }
        public string BrowserSubprocessPath { get; set; }
        public string LocalesDirPath { get; set; }
        public string LogFile { get; set; }
        public string Locale { get; set; }
        public string ResourcesDirPath { get; set; }
        public int UncaughtExceptionStackSize { get; set; }
        public bool WindowlessRenderingEnabled { get; set; }
        public bool MultiThreadedMessageLoop { get; set; }
        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }

    public interface IBrowserProcessHandler { }
    public interface ILifeSpanHandler { }
    public interface IDisplayHandler { }
    public interface IKeyboardHandler { }
    public interface IContextMenuHandler { }
    public interface IDownloadHandler { }
    public interface IRenderHandler { }

    public interface IBrowserHost
    {
        void SendFocusEvent(bool setFocus);
        void SendKeyEvent(int message, int wParam, int lParam);
        void SendMouseClickEvent(MouseEvent mouseEvent, MouseButtonType mouseButtonType, bool mouseUp, int clickCount);
        void SendMouseMoveEvent(MouseEvent mouseEvent, bool mouseLeave);
        void SendTouchEvent(Structs.TouchEvent touchEvent);
    }

    public interface IBrowser
    {
        IBrowserHost GetHost();
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public LoadingStateChangedEventArgs(bool isLoading)
        {
            IsLoading = isLoading;
        }

        public bool IsLoading { get; }
    }

    public static partial class Cef
    {
        /// <summary>Starts no engine here: answers false, and IsInitialized stays false.</summary>
        public static bool Initialize(CefSettings settings, bool performDependencyCheck, IBrowserProcessHandler browserProcessHandler) => false;
    }
}

namespace CefSharp.Enums
{
    public enum PointerType { Touch, Mouse, Pen, Eraser, Unknown }

    public enum TouchEventType { Released, Pressed, Moved, Cancelled }
}

namespace CefSharp.Structs
{
    using CefSharp.Enums;

    public struct TouchEvent
    {
        public int Id { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float RadiusX { get; set; }
        public float RadiusY { get; set; }
        public float RotationAngle { get; set; }
        public float Pressure { get; set; }
        public CefEventFlags Modifiers { get; set; }
        public PointerType PointerType { get; set; }
        public TouchEventType Type { get; set; }
    }
}

namespace CefSharp.Wpf
{
    public interface IWpfKeyboardHandler { }

    public class ChromiumWebBrowser : ContentControl, IDisposable
    {
        public static readonly DependencyProperty AddressProperty =
            DependencyProperty.Register(nameof(Address), typeof(string), typeof(ChromiumWebBrowser));

        public string Address
        {
            get => (string)GetValue(AddressProperty);
            set => SetValue(AddressProperty, value);
        }

        public ILifeSpanHandler LifeSpanHandler { get; set; }
        public IDisplayHandler DisplayHandler { get; set; }
        public IWpfKeyboardHandler WpfKeyboardHandler { get; set; }
        public IKeyboardHandler KeyboardHandler { get; set; }
        public IContextMenuHandler MenuHandler { get; set; }
        public IDownloadHandler DownloadHandler { get; set; }
        public IRenderHandler RenderHandler { get; set; }

        /// <summary>Whether the engine has made the page's browser: never here.</summary>
        public bool IsBrowserInitialized => false;

        /// <summary>Raised when the engine has made the page's browser: never here.</summary>
        public event DependencyPropertyChangedEventHandler IsBrowserInitializedChanged;

        /// <summary>Raised when a page starts or stops loading: never here.</summary>
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        public bool IsLoading => false;
        public bool CanGoBack => false;
        public bool CanGoForward => false;

        /// <summary>The page's browser, made by the engine: none here.</summary>
        public IBrowser GetBrowser() => null;

        public void Load(string url) => Address = url;
        public void Reload() { }
        public void Stop() { }
        public void Back() { }
        public void Forward() { }
        public void ExecuteScriptAsync(string script) { }
        public void Dispose() { }
    }
}

namespace CefSharp.Wpf.Rendering
{
    public class DirectXRenderHandler : IRenderHandler
    {
        /// <summary>Whether a pop-up (e.g. a select list) is shown over the page: never here.</summary>
        public bool PopupVisibility => false;
    }
}
