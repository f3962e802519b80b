using CefSharp;
using CefSharp.Wpf;

namespace DravoVo
{
    // The handlers WebBrowserControl gives its browser (pop-ups, title and status, keys, context menu, downloads).
    // The browser engine calls into them; it is a stand-in here (stubs/CefSharp) that calls none of them.
    public class CustomLifespanHandler : ILifeSpanHandler { }

    public class CustomDisplayHandler : IDisplayHandler { }

    public class CustomWpfKeyboardHandler : IWpfKeyboardHandler { }

    public class CustomKeyboardHandler : IKeyboardHandler { }

    public class CustomMenuHandler : IContextMenuHandler { }

    public class CustomDownloadHandler : IDownloadHandler { }
}
