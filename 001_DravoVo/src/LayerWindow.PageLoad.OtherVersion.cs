/*
 * Rebuilds the current meeting's set of ink pages from the server's page list and from local page
 * folders, then shows previews of them on the whiteboard list. A run first cancels any earlier run
 * through a shared token source. It then disposes ink pages whose keys are no longer on the server
 * and builds a display page and an ink page for each remaining page in parallel. Afterwards, on
 * the dispatcher, it updates the preview list and makes sure the canvas shows a current page.
 * AddScaledStrokes is a separate helper that copies strokes onto an ink page at a new size.
 */
using SharpVectors.Converters;
using DravoVo.Properties;
using DravoVo.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for LayerWindow.xaml
    /// </summary>
    public partial class LayerWindow : BaseWindow
    {
        #region Page management

        /// <summary>
        /// Ink pages are stored in inkPagesState under the part of the server key that
        /// RightToFirst("§") returns. All matching in this method between server pages, local
        /// folders, ink pages and previews goes through that derived key or the full key.
        /// </summary>
        private async Task LoadOrAddCurrentPage()
        {
            var meeting = ApplicationManager.Default.CurrentMeeting; //Local variable needed to prevent CurrentMeeting from being switched
            // Reading the selected key and the root folder once keeps every later step on the same
            // meeting.
            string selectedPageKey = meeting.SelectedPageKey;
            string rootFolder = meeting.RootFolder;

            #region Download itemPages of current meeting

            //get remote content pages (for synchronized display content of pages)
            var itemPages = await RemoteContentPool.Default.GetPagesOfServer();
            // The downloads are started for every server page but not awaited here, and their
            // progress callback ignores all reports.
            itemPages.ForEach(async p => await p.Value.DownloadContentAsync((item, progress, isCompleted) => { }));

            //move the currently selected page to the top to prioritize loading this one first
            itemPages = itemPages.OrderBy(p => p.Key == selectedPageKey ? 0 : 1).ToList();

            //cancel previous LoadMeeting-task (if available) and generate new CancellationTokenSource
            if (getPagesTaskCancellationSource != null) { getPagesTaskCancellationSource.Cancel(); getPagesTaskCancellationSource.Dispose(); }
            // The new token is shared by the pruning loop, the parallel page builder and the
            // dispatched page loads, so a newer call stops all of them.
            getPagesTaskCancellationSource = new CancellationTokenSource();
            CancellationToken token = getPagesTaskCancellationSource.Token;

            //clear remote information
            MeetingOverview.Clear();

            //check for deleted items and dispose according InkKanvasPages
            foreach (var key in inkPagesState.Keys.ToArray())
            {
                // A newer call has taken over, so pruning stops early.
                if (token.IsCancellationRequested) break;

                if (!itemPages.Any(page => page.Key.RightToFirst("§") == key))
                {
                    // The handler is detached before Dispose so the window no longer receives
                    // updates from a disposed page.
                    if (inkPagesState.TryRemove(key, out var page))
                    {
                        page.PageElementUpdated -= InkPage_PageElementUpdated;
                        page.Dispose();
                    }
                }
            }

            #endregion

            #region Download local itemPages of current meeting

            //get local content pages (backward compatibility)
            List<string> PageDirectories()
            {
                // Only called after Directory.Exists has confirmed the root folder.
                return Directory.EnumerateDirectories(rootFolder).ToList();
            }
            void OnNewLocalItemPagesAvailable(PendingAction action)
            {
                // Pending work that DisplayControl.GetPages reports is queued in
                // backgroundActions, not run here.
                backgroundActions.Add(action);
            }
            // A meeting without a local folder gets an empty list, so every page falls back to a
            // server display or a temporary one.
            var localItemPages = DisplayControl.GetPages(Directory.Exists(rootFolder) ? PageDirectories() : new List<string>(), OnNewLocalItemPagesAvailable, meeting.Name);

            #endregion

            #region Load missing InkKanvasPages, create temporary InkKanvasPages if missing DisplayPage

            // The callback runs once for each server page passed to Compute below, and the index
            // argument is unused.
            var generateKanvasPages = new MultiThreadTask<KeyValuePair<string, MeetingPage>>(4, token, (page, i) =>
            {
                #region Get displayPage according to page and attache temporary canvas

                var key = page.Key.RightToFirst("§");
                // A local Display.xml selects the server display for this key. Otherwise a local
                // display with the same key is used, or a new empty temporary DisplayPage if none
                // exists.
                bool hasContent =  File.Exists(Path.Combine(rootFolder, key, "Display.xml"));

                //Fetch remote display page (has priority over local display pages with the same key. If no remote display is present, create local temporary display)
                DisplayPage displayPage = hasContent ? 
                    RemoteContentPool.Default.GetDisplayForPage(page.Key) :
                    localItemPages.Where(d => d.HasValue && d.Value.Key == key)
                        .Select(d => d.Value.Display)
                        .DefaultIfEmpty(new DisplayPage(key, CanvasControl.Empty, AudioPlayer.Empty, CameraControl.Empty)
                        {
                            Data = new DisplayPageData()
                        })
                        .FirstOrDefault();

                // The temporary fallback already has Data set, so this branch is only reached with
                // a display page that came without data.
                if (displayPage.Data == null)
                {
                    #region Create InkKanvasPage on STA-thread
                    // The returned data overwrites displayPage.Data, which the delegate has also
                    // assigned inside.
                    displayPage.Data = ApplicationManager.ExecuteOnMTAThread<DisplayPageData>(async () => //Load current page and overwrite display page
                    {
                        var inkCanvasPage = new InkPage(this);

                        #region Load content of temporary display page from server

                        displayPage.Data = await RemoteContentPool.Default.LoadContentOfPage(page.Value, displayPage.Data, true); //Load current page and overwrite display page

                        #endregion

                        inkCanvasPage.InkCanvas.Width = meeting.Size.Width;
                        // A transparent 320 by 180 bitmap stands in as the preview until real
                        // content is drawn.
                        inkCanvasPage.SetPreviewData(ImageUtils.CreateEmtpyBitmapSource(320, 180, Colors.Transparent).Clone());

                        //store the page for later use
                        inkPagesState[page.Key.RightToFirst("§")] = inkCanvasPage;
                        inkCanvasPage.PageElementUpdated += InkPage_PageElementUpdated;

                        return displayPage.Data;
                    }, token: token);
                    #endregion
                }

                #endregion

                #region Check if InkCanvasPage already exist, create if missing

                //(re)load layer page if missing or obsolete
                if (!inkPagesState.TryGetValue(page.Key.RightToFirst("§"), out var inkPage) || page.Value != inkPage.DisplayPage)
                {
                    #region Create InkKanvasPage on STA-thread                    
                    // A new ink page is needed when none exists for the key or when the stored one
                    // belongs to a different display page.
                    ApplicationManager.ExecuteOnMTAThread(async () => //Load current page and overwrite display page
                    {
                        //set it as soon as possible to prevent from sending a sync-call
                        inkPagesState[page.Key.RightToFirst("§")] = inkPage = new InkPage(this, page);

                        #region Load content of temporary display page from server
                        // Content is fetched from the server only when the root element's flags
                        // include Content.
                        if (displayPage.Data.Root.HasFlag(DisplayElementType.Content))
                        {
                            displayPage.Data = await RemoteContentPool.Default.LoadContentOfPage(page.Value, displayPage.Data, true, token);
                        }
                        #endregion

                        inkPage.PageElementUpdated += InkPage_PageElementUpdated;

                        #region Show tutorial on page 1 in tutorial mode
                        // The tutorial is shown only when every key part is a multiple of 1000.
                        // For example, parts 1000 and 0 qualify, but 1001 does not.
                        if (page.Value.KeyParts.All(k => k % 1000 == 0))
                        {
                            Dispatcher.Invoke(() =>
                            {
                                ShowTutorial();
                                CenterWindow(newLayerWindow: null);
                            });
                        }
                        #endregion
                    }, token: token);
                    #endregion
                }
                #endregion

            }, allowCachedThread: true);
            #endregion

            #region Switch visible page

            //update whiteboards
            ItemsControl.ItemsSource = itemPages;

            //refresh page preview
            if (ApplicationManager.WebServerAvailable)
            {
                // This reads the meeting again instead of the captured local, and uses an empty
                // key when no meeting is current.
                MeetingControl.SelectedSubPageKey = ApplicationManager.Default.CurrentMeeting != null ? ApplicationManager.Default.CurrentMeeting.SelectedPageKey.RightToFirst("§"): "";

                // Previews below read inkPagesState, so they are built only after all pages have
                // been processed.
                await generateKanvasPages.Compute(itemPages.ToList(), token);

                await Task.Delay(500);
                await Task.Run(() =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            // The list is walked backwards so that RemoveAt does not shift entries
                            // that have not been checked yet.
                            for (int n = previewWhiteboardList.Count - 1; n >= 0; n--)
                            {
                                if (!itemPages.Any(page => page.Key == previewWhiteboardList[n].Key))
                                {
                                    previewWhiteboardList[n].Dispose();
                                    previewWhiteboardList.RemoveAt(n);
                                }
                            }

                            foreach (var page in itemPages)
                            {
                                if (!previewWhiteboardList.Any(p => p.Key == page.Key))
                                {
                                    // If no ink page was stored for this key, the indexer throws
                                    // KeyNotFoundException, which the SystemException handler
                                    // below logs.
                                    var preview = GetPreview(inkPagesState[page.Key.RightToFirst("§")]);
                                    previewWhiteboardList.Add(preview);
                                }
                            }

                            // Clearing the source first makes the control rebuild its items even
                            // though the same list instance is assigned again.
                            ItemsControl.ItemsSource = null;
                            ItemsControl.ItemsSource = previewWhiteboardList;


                            int i = 0;
                            // The loop runs at most once per preview. The first pass shows the
                            // whiteboard list and later passes step forward until the canvas
                            // reports a current page.
                            while (!can.IsCurrent() && i < previewWhiteboardList.Count) //It can happen that the selected page does not result to an inking canvas. Then switch to the default one.
                            {
                                if (i == 0)
                                {
                                    ShowWhiteboardList();
                                }
                                else
                                {
                                    nextPage();
                                }
                                i++;
                            }
                        }
                        catch (NullReferenceException) { }
                        catch (SystemException ex) { Console.WriteLine(ex.ToString()); }
                    });
                });
            }
            // The canvas and list are redrawn in every case, including when the web server is
            // unavailable and the preview step is skipped.
            can.InvalidateArrange();
            can.InvalidateVisual();
            ItemsControl.InvalidateArrange();
            ItemsControl.InvalidateVisual();

            #endregion
        }

        /// <summary>
        /// Each point is scaled by the width ratio and the height ratio, and pressure is kept. For
        /// example, from 1000x500 to 2000x1000, the point (10,20) becomes (20,40). Brush width and
        /// height use the separate factor on a cloned attribute set, so the source strokes are left
        /// unchanged. Nothing is added when the ink page has no InkCanvas.
        /// </summary>
        private static void AddScaledStrokes(InkPage inkPage, List<SimpleStroke> strokes, Size pageSize, Size newSize, double factor)
        {
            strokes.Select(d =>
            {
                var attributes = d.DrawingAttributes.Clone();
                attributes.Width *= factor;
                attributes.Height *= factor;

                return new Stroke(new StylusPointCollection(d.StylusPoints
                    .Select(p => new StylusPoint(p.X * (newSize.Width / pageSize.Width), p.Y * newSize.Height / pageSize.Height, p.PressureFactor))
                    .ToList()), attributes);
            }).ToList().ForEach(s => inkPage.InkCanvas?.Strokes.Add(s));
        }

        #endregion
    }
}
