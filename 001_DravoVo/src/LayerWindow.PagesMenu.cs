/*
 * Handles the page-list menu actions that clone or delete the selected whiteboard pages. Both
 * handlers disable the clicked element, wait half a second, stop if the window is closing, and
 * then walk the selected previews from last to first. Each page is held in the shared static
 * inkPagesState under "inkWhite§" plus its key, with a matching preview in previewWhiteboardList,
 * and both collections change together. Other parts of the app learn of each clone or deletion
 * through Messenger notifications.
 */
using CefSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DravoVo.Utils;
using System;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Application = System.Windows.Application;
using ListBox = System.Windows.Controls.ListBox;

namespace DravoVo
{
    public partial class LayerWindow : BaseWindow
    {
        private async void MenuItemWhiteboardClone_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement _sender = sender as FrameworkElement;

            try
            {
                // The element stays non-clickable until the finally block restores it, so repeated
                // clicks during the awaits cannot start a second run.
                _sender.IsHitTestVisible = false;

                await Task.Delay(500);

                if (this.isClosing)
                {
                    return;
                }

                if (this.listPages.SelectedItems.Count != 0)
                {
                    for (int index = this.listPages.SelectedItems.Count - 1; index >= 0; index--)
                    {
                        var preview = this.listPages.SelectedItems[index] as InkPagePreview;
                        if (!string.IsNullOrEmpty(preview.Key))
                        {
                            if (LayerWindow.inkPagesState.TryGetValue("inkWhite§" + preview.Key, out var inkPage))
                            {
                                string newPageName = GenerateNewWhitePageName();

                                // When the page being cloned is the one currently open, its
                                // preview is refreshed first, so the copied preview starts from
                                // the page's latest content.
                                if (inkPage.Key == this.CurrentWhiteboardPageKey)
                                {
                                    await this.UpdateCurrentPagePreviewAsync(true, DispatcherPriority.ContextIdle);
                                }

                                var pageCloneNew = await inkPage.CloneAsync(newPageName);

                                // The clone gets the same update handler as the other pages, and
                                // delete unsubscribes it before disposal.
                                pageCloneNew.PageElementUpdated += this.InkPage_PageElementUpdated;

                                LayerWindow.inkPagesState.Add(String.Concat("inkWhite§", newPageName), pageCloneNew);

                                InkPagePreview previewNew = await preview.CloneAsync(newPageName);

                                LayerWindow.previewWhiteboardList.Add(previewNew);

                                Messenger.Default.Notify("AppClonePage", new object[] { preview.Key, newPageName });
                            }
                        }
                    }
                }
            }
            finally
            {
                _sender.IsHitTestVisible = true;
            }
        }

        private async void MenuItemWhiteboardDelete_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement _sender = sender as FrameworkElement;

            try
            {
                _sender.IsHitTestVisible = false;

                await Task.Delay(500);

                if (this.isClosing || this.listPages.SelectedItems.Count == 0)
                {
                    return;
                }

                List<string> list = new List<string>();

                // Walking from the last index down keeps the remaining indices valid if removing a
                // preview from previewWhiteboardList also drops it from SelectedItems.
                for (int index = this.listPages.SelectedItems.Count - 1; index >= 0; index--)
                {
                    var preview = this.listPages.SelectedItems[index] as InkPagePreview;
                    // A preview with no key stands for a document rather than an ink page. It is
                    // removed through "AppDeleteDocument" using its preview URL, and no page key
                    // is collected for it.
                    if (string.IsNullOrEmpty(preview.Key))
                    {
                        await Messenger.Default.NotifyAsync("AppDeleteDocument", preview.PreviewUrl);
                    }
                    else
                    {
                        if (LayerWindow.inkPagesState.TryRemove("inkWhite§" + preview.Key, out var page))
                        {
                            page.PageElementUpdated -= this.InkPage_PageElementUpdated;

                            page.Dispose();
                        }

                        list.Add(preview.Key);
                    }

                    preview.Dispose();
                    LayerWindow.previewWhiteboardList.Remove(preview);
                }

                // This block runs only when the open page was among those deleted, so another page
                // has to be opened in its place.
                if (!LayerWindow.inkPagesState.ContainsKey(String.Concat("inkWhite§", this.CurrentWhiteboardPageKey)))
                {
                    string pageKey;

                    var whitePages = LayerWindow.inkPagesState.Where(p => p.Key.StartsWith("inkWhite§"));

                    if (whitePages.Any())
                    {
                        var firstItem = whitePages.First();

                        // Substring(9) strips the nine-character "inkWhite§" prefix, so
                        // "inkWhite§abc" yields "abc".
                        pageKey = firstItem.Key.Substring(9);
                    }
                    else
                    {
                        // When no whiteboard pages remain, a freshly generated name is passed to
                        // OpenPageAsync.
                        pageKey = this.GenerateNewWhitePageName();
                    }

                    Task openTask = this.OpenPageAsync(pageKey, true);
                    // The menu is made visible while the page opens, and the new page is scrolled
                    // into view only after the open finishes.
                    this.menuPages.Opacity = 1d;
                    await openTask;

                    this.MakePreviewPageVisible(pageKey);
                }

                if (list.Count > 0)
                {
                    // Page deletions are announced only after any replacement page is open, with
                    // one "AppDeletePage" notification per removed key.
                    list.ForEach(key => Messenger.Default.Notify("AppDeletePage", new object[] { key }));
                }
            }
            finally
            {
                _sender.IsHitTestVisible = true;
            }
        }
    }
}
