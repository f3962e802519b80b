/*
 * Opens the library's web-search folder in a file manager, and applies page add, remove, state and
 * key changes to this layer window's container. OpenLibrarySearch finds the FileManager either
 * inside this whiteboard's own window or in a newly opened DocumentsWindow, then selects the
 * web-search root folder and starts speech in its WebSearch control. Each of the four page methods
 * runs its work on the dispatcher at Background priority and returns that operation's Task, so
 * callers on other threads can await completion.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DravoVo.Utils;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DravoVo
{
    public partial class LayerWindow : BaseWindow
    {
        /// <summary>
        /// Any exception on this path is swallowed by the empty catch, so a failed lookup leaves
        /// the UI as it was.
        /// </summary>
        private async Task OpenLibrarySearch()
        {
            try
            {
                Window win;

                if (IsWhiteboard)
                {
                    win = Window.GetWindow(this);

                    // In whiteboard mode the file manager menu is opened only if it is not already
                    // visible, so repeated calls do not reopen it.
                    if (menuFiles.IsVisible == false)
                        OpenFileManager();
                }
                else
                {
                    win = await ((App)App.Current).OpenWindowAsync<DocumentsWindow>(null, System.Windows.Threading.DispatcherPriority.Input);
                    // The documents window must finish loading before its visual tree can be
                    // searched below.
                    await win.WaitLoadAsync();
                }

                var fileManager = win.FindRecursiveChild<FileManager>(null, 1000, false);
                // Waiting for load here ensures the DataContext and the child tree read below are
                // in place.
                if (fileManager.IsLoaded == false)
                    await fileManager.WaitLoadAsync();

                var viewModel = fileManager.DataContext as FileManagerViewModel;
                // If no root folder matches IsWebSearchFolder, nothing is selected and speech is
                // not started.
                var folder = viewModel.RootFolders.FirstOrDefault(IsWebSearchFolder);
                if (folder != null)
                {
                    viewModel.SelectedRootFolder = folder;

                    var webSearch = fileManager.FindRecursiveChild<WebSearch>(null, 1000, false);
                    if (webSearch != null)
                        webSearch.InitializeSpeech().Forget(true);
                }
            }
            catch
            {
            }
        }

        private Task GetPageAsync(string pageKey, string elementKey, byte[] data, byte[] pdfData = null)
        {
            return this.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    var manager = this.Container;

                    var pageElement = new InkPageElement(pageKey, Key);
                    pageElement.pageData = data;
                    // pdfData falls back to whatever the constructor set, then to the raw page
                    // bytes. For example, a call with no pdfData and a null constructor value
                    // stores data in both fields.
                    pageElement.pdfData = pdfData ?? pageElement.pdfData ?? data;
                    pageElement.OriginElementKey = elementKey;
                    pageElement.Page = 0;
                    pageElement.Version = 0;

                    manager.History.Enqueue(pageElement);
                    // The third argument is true only when pageKey differs from elementKey.
                    manager.AddNewView(pageKey, null, pageKey != elementKey, null, this.Scale, this.Width, this.Height);

                    var layerGrid = this.FindName("LayerGrid") as Grid;
                    // RemovePageAsync and ReplacePageAsync both check this visibility later.
                    layerGrid.Visibility = Visibility.Visible;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(ex.StackTrace);
                    Noise.Tools.LogManager.Log(ex.StackTrace, Noise.Tools.LogManager.LogLevel.Error);
                }
            }, System.Windows.Threading.DispatcherPriority.Background).Task;
        }
        private Task RemovePageAsync(string pageKey, string elementKey)
        {
            return this.Dispatcher.InvokeAsync(() =>
            {
                var manager = this.Container;

                var view = this.GetView(pageKey);
                this.RemoveElement(view, elementKey);

                // View is checked before ActionClick runs, and the window closes only if a View
                // existed and the layer grid is visible.
                var hasView = View != null;
                if (hasView)
                {
                    View.UIElementContainer_ActionClick(null, null);
                }

                var layerGrid = this.FindName("LayerGrid") as Grid;
                if (layerGrid.Visibility == Visibility.Visible)
                {
                    if (hasView)
                        this.Close();
                }
            }, System.Windows.Threading.DispatcherPriority.Background).Task;
        }
        private Task SetPageStateAsync(string pageKey, string elementKey, ElementState state)
        {
            return this.Dispatcher.InvokeAsync(() =>
            {
                var manager = this.Container;

                var views = manager.GetViews(elementKey);
                // Only the first view whose element has this PageKey is updated, and only if it is
                // an InkView; otherwise nothing changes.
                var inkView = views.FirstOrDefault(x => x.Element.PageKey == pageKey) as InkView;
                if (inkView != null)
                {
                    inkView.Element.State = state;
                }
            }, System.Windows.Threading.DispatcherPriority.Background).Task;
        }
        private Task ReplacePageAsync(string pageKey, string newPageKey)
        {
            // The lambda contains no await, so all of its work is done by the time the returned
            // Task completes.
            return this.Dispatcher.InvokeAsync<Task>(async () =>
            {
                try
                {
                    var manager = this.Container;

                    var view = this.GetView(pageKey);
                    if (view != null)
                    {
                        view.Element.PageKey = newPageKey;
                        view.Element.OriginElementKey = newPageKey;

                        var layerGrid = this.FindName("LayerGrid") as Grid;
                        if (layerGrid.Visibility == Visibility.Visible)
                        {
                            // The cache is refreshed only while the layer grid is visible and a
                            // View exists.
                            if (View != null)
                                View.UpdateCache();
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(ex.StackTrace);
                    Noise.Tools.LogManager.Log(ex.StackTrace, Noise.Tools.LogManager.LogLevel.Error);
                }
            }, System.Windows.Threading.DispatcherPriority.Background).Task;
        }
    }
}
