using System.Runtime.CompilerServices;
using DravoVo.Utils;

namespace DravoVo
{
    public partial class LayerWindow : BaseWindow
    {
        #region Style Selector

        // Check whether the preview belongs to the current whiteboard page
        private bool IsCurrentPagePreview(InkPagePreview p)
        {
            // A preview matches when its own key equals the current page key.
            return p.Key == CurrentWhiteboardPageKey;
        }

#if OTHER_VERSION // rests on an obfuscated pair type (af) that exists nowhere; nothing calls it (README)
        // Check whether the entry belongs to the current whiteboard page
        private bool IsCurrentPageEntry(af<InkPagePreview, int> p)
        {
            // Compares the key of the pair's Value, unlike the Item lookups in the other partial
            // file.
            return p.Value.Key == CurrentWhiteboardPageKey;
        }
#endif
        #endregion
    }
}
