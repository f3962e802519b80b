using Microsoft.Identity.Client;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DravoVo.Utils;

namespace DravoVo
{
    public partial class LayerWindow : BaseWindow
    {
        #region Private

#if OTHER_VERSION // rests on CheckCanAddNewBrowserToCurrentPage, which stays out (InkPageElement.OriginalLink exists nowhere) (README)
        /// <summary>
        /// Adds a directory or shared-drive item as a new page element, selected for moving, and
        /// returns null when the page has no room or any step throws.
        /// </summary>
        private async Task<InkPageElement> ImportADManagerItemToCanvas(ADManagerItem adManagerItem, Point? point)
        {
            try
            {
                if (!CheckCanAddNewElementToCurrentPage())
                {
                    return null;
                }

                var itemName = Path.GetFileName(adManagerItem.Name);
                var itemExt = Path.GetExtension(itemName);

                // An item without an extension gets ".dummy" appended so the element name always
                // carries one.
                if (string.IsNullOrWhiteSpace(itemExt))
                {
                    itemName += ".dummy";
                }

                // A ".url" item also needs room for a browser on the page, checked before any
                // element is created.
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

                // The element already exists and is selected before this download, so a throw here
                // returns null and leaves it on the page.
                var data = await ImageUtils.GetByteFromUriAsync(adManagerItem.WebUrl.ToUri());

                // Setting the data is not awaited; the caller gets the element before its content
                // is loaded.
                ControlExtensions.Forget(pageElement.SetDataAsync(data), true);

                return pageElement;
            }
            catch (Exception)
            {
                return null;
            }
        }
#endif

        #endregion
    }
}
