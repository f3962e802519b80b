using DravoVo.Utils;
using System.Collections;
using System.Runtime.CompilerServices;

namespace DravoVo
{
    public partial class LayerWindow : BaseWindow
    {
        #region Ink Management

        // Update the current page background from the received items
        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnBackgroundItemsReceived(object sender, IList items)
        {
            // Null and empty lists both leave the background and menus unchanged.
            if (items == null) return;

            if (items.Count == 0) return;

            // Update the current page background
            OnUpdatePageBackgroundImageAsync(items[0]).Forget(true);

            // Menus close as soon as the background update starts, without waiting for it to
            // finish.
            CloseAllMenu();
        }

        #endregion



        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RemoveInkPageState(string k)
        {
            // Only a page that was really removed is unsubscribed and released, so an unknown key
            // does nothing.
            if (inkPagesState.TryRemove(k, out var page))
            {
                // Unsubscribe from the removed page and release it
                page.PageElementUpdated -= InkPage_PageElementUpdated;
                // The handler is detached before release so the released page cannot call back
                // into this window.
                OC2BaLKO5d8H6u5mpoe(page);
            }
        }
    }
}
