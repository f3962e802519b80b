/*
 * Keeps the drawing container's cursor in step with page selection and the whiteboard state, and
 * passes the element tools menu to a helper.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DravoVo.Utils;

namespace DravoVo
{
    public partial class LayerWindow : BaseWindow
    {
        #region Canvas Management

        // Transition to the new selected page
        [MethodImpl(MethodImplOptions.NoInlining)]
        void PageItem_Selecting(object sender, CancelParamEventArgs<System.Windows.Controls.ListBoxItem> e)
        {
            // The event arguments are not read, so every selecting event sets the arrow cursor.
            drawContainer.Cursor = Cursors.Arrow;
        }

        // Cursor Management
        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdateContainerCursor(object sender, EventArgs e)
        {
            // Only the Normal whiteboard state passes the ink canvas cursor; any other state
            // passes null instead.
            aVSPCjQboNnRU7ktwm0(drawContainer, this.WhiteboardState == WhiteboardStates.Normal ? inkCanvas.Cursor : null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void ShowElementToolsMenu()
        {
            pKfLXHKKZfMWDOe4JeQ(menuElementTools);
        }

        #endregion
    }
}
