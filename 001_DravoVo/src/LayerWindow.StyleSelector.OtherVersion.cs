using System.Runtime.CompilerServices;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for LayerWindow.xaml
    /// </summary>
    public partial class LayerWindow : BaseWindow
    {
        #region Style Selector

        // Check whether the item belongs to the current whiteboard page
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsCurrentPageItem(ad<InkPagePreview, int> p)
        {
            // The page's key is compared with the current whiteboard page key by string equality.
            return p.Item.Key == CurrentWhiteboardPageKey;
        }

        // Check whether the item belongs to the current whiteboard page
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsCurrentPageListItem(ad<InkPagePreview, int> p)
        {
            return p.Item.Key == CurrentWhiteboardPageKey;
        }

        /// <summary>
        /// Same test as the two methods above, applied to the preview list items.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsCurrentPagePreviewItem(ad<InkPagePreview, int> p)
        {
            return p.Item.Key == CurrentWhiteboardPageKey;
        }

        #endregion
    }
}
