using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using NLog;
using App = System.Windows.Application;
using Cursors = System.Windows.Input.Cursors;
using Size = System.Windows.Size;
using System.Threading.Tasks;
using DravoVo.Utils;
using System.Windows.Forms;
using Microsoft.Identity.Client;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for LayerWindow.xaml
    /// </summary>
    public partial class LayerWindow : BaseWindow
    {
        #region Handlers

        #region Page Elements

#if OTHER_VERSION // rests on CheckCanAddNewBrowserToCurrentPage, which stays out (InkPageElement.OriginalLink exists nowhere) (README)
        /// <summary>
        /// Adds a local file as a new page element, selected for moving; returns null when the page
        /// is full, the file is missing or any step throws.
        /// </summary>
        private async Task<InkPageElement> ImportFromSharepoint(string filePath, Point? point)
        {
            try
            {
                if (!CheckCanAddNewElementToCurrentPage())
                {
                    return null;
                }

                // Checked before an element is created, so a missing file leaves the page
                // unchanged.
                if (!System.IO.File.Exists(filePath))
                {
                    return null;
                }

                var itemName = Path.GetFileName(filePath);
                var itemExt = Path.GetExtension(filePath);

                if (string.IsNullOrWhiteSpace(itemExt))
                {
                    itemName += ".dummy";
                }

                // A ".url" file also needs room for a browser on the page.
                if (string.Equals(".url", itemExt, StringComparison.OrdinalIgnoreCase))
                {
                    if (!CheckCanAddNewBrowserToCurrentPage())
                    {
                        return null;
                    }
                }

                var pageElement = CreateNewPageElement(itemName, point, 30);

                WhiteboardState = WhiteboardState.ElementsMove;
                SelectedPageElement = pageElement;

                byte[] data = null;

                // Only files the element can turn into content are read; otherwise it receives
                // null data.
                if (pageElement.CanCreateContent(filePath))
                {
                    // The read runs on a worker thread so a large file does not block the UI
                    // thread.
                    data = await Task.Run(() => System.IO.File.ReadAllBytes(filePath));
                }

                // Awaited here, so a failure while setting data returns null while the element
                // stays on the page.
                await pageElement.SetDataAsync(data);

                return pageElement;
            }
            catch (Exception)
            {
                return null;
            }
        }
#endif

#if OTHER_VERSION // rests on WebResult.ResultType, which exists nowhere (README)
        /// <summary>
        /// Adds a web search result as a new page element; returns null when the page has no room
        /// or any step throws.
        /// </summary>
        private async Task<InkPageElement> ImportWebResultToCanvas(WebResult webResult, Point? point)
        {
            try
            {
                if (!CheckCanAddNewElementToCurrentPage())
                {
                    return null;
                }

                var pageElement = CreateNewPageElement(webResult.Name, point, 30);

                WhiteboardState = WhiteboardState.ElementsMove;
                SelectedPageElement = pageElement;

                byte[] data = null;

                // A cached result is downloaded as bytes; any other type becomes an internet
                // shortcut file pointing at its link.
                if (webResult.Type == WebResult.ResultType.WebCache)
                {
                    data = await ImageUtils.GetByteFromUriAsync(webResult.Link.ToUri());
                }
                else
                {
                    data = Encoding.UTF8.GetBytes("[InternetShortcut]" + Environment.NewLine + "URL=" + webResult.Link);
                }

                // Not awaited; the element is returned before its content is set.
                pageElement.SetDataAsync(data).Forget(true);

                return pageElement;
            }
            catch (Exception)
            {
                return null;
            }
        }
#endif

        #endregion

        #endregion
    }
}
