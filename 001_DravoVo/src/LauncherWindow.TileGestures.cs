/*
 * Reacts to application setting changes by redrawing tiles or resetting the window's size, and
 * handles tap and hold gestures on launcher tiles. Each gesture starts with a window point, which
 * GetItemInPoint resolves to the tile presenter under it. A tap runs that tile's item, and a hold
 * starts a drag when ManageItemsInLauncher is set. GetReleasePositionFromRect maps a drag's
 * release rectangle to a drop slot, using the rounded CurrentPage, the ItemsInPage/ItemsInRow grid
 * and the calendar's fixed tiles. Meeting handlers are attached when CurrentMeeting changes and
 * detached when that meeting is disposed.
 */
using Artefact.Animation;
using DravoVo.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for LauncherWindow.xaml
    /// </summary>
    public partial class LauncherWindow : BaseWindow
    {
        private void ApplicationManager_PropertyChanged(object s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Calendar and tutorial changes redraw only when a sender is given. Bounds changes
            // only reset the window's size and position. HideDesktop needs both a reset and a
            // redraw. TutorialAsHomePage also jumps back to page 0 first.
            if (e.PropertyName == "HasCalendar" && s != null) { this.DrawItems(); }
            else if (e.PropertyName == "ShowTutorial" && s != null) { this.DrawItems(); }
            else if (e.PropertyName == "ScreenBounds") { this.ResetPositionAndDimensions(); }
            else if (e.PropertyName == "HideDesktop") { this.ResetPositionAndDimensions(); this.DrawItems(); }
            else if (e.PropertyName == "TutorialAsHomePage") {this.CurrentPage = 0; this.DrawItems(); }
            else if (e.PropertyName == "CurrentMeeting")
            {
                // A null meeting skips the redraw, but the handler call below still runs; that
                // call ignores a null or non-Meeting value itself.
                if (ApplicationManager.Default.CurrentMeeting != null) this.DrawItems();
                this.AddCurrentMeetingHandlers();
            }
        }
        /// <summary>
        /// Subscribes this window to the current Meeting's SharedConnectionChanged and Disposed
        /// events, if CurrentMeeting is a Meeting.
        /// </summary>
        private void AddCurrentMeetingHandlers()
        {
            Meeting m = ApplicationManager.Default.CurrentMeeting as Meeting;
            if (m != null)
            {
                // Removing before adding keeps exactly one subscription when CurrentMeeting is
                // raised again for the same meeting, so handlers never run twice.
                m.SharedConnectionChanged -= Meeting_SharedConnectionChanged;
                m.Disposed -= this.Meeting_Disposed;
                m.SharedConnectionChanged += Meeting_SharedConnectionChanged;
                m.Disposed += this.Meeting_Disposed;
            }
        }
        private void Meeting_Disposed(object sender, EventArgs e)
        {
            Meeting m = sender as Meeting;
            if (m != null)
            {
                // Unhooking on dispose drops both subscriptions, so a disposed meeting no longer
                // calls into this window.
                m.SharedConnectionChanged -= Meeting_SharedConnectionChanged;
                m.Disposed -= Meeting_Disposed;
            }
        }
        private void Meeting_SharedConnectionChanged(object sender, EventArgs e)
        {
        }
        private void TaskBarStateChanged(object s, TaskbarState e)
        {
            this.Dispatcher.Invoke(() =>
            {
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
        private void Tap(object sender, ParamRoutedEventArgs<object> e)
        {
            List<TapPoint> tapPoints = e.Parameter as List<TapPoint>;
            if (tapPoints != null && tapPoints.Count > 0)
            {
                // Only the last recorded tap point is used; earlier points in the list are
                // ignored.
                System.Windows.Point lastTap = tapPoints.Last().StartPoint;
                // A press on a tile's Edit or Delete runs that button only, not the tile.
                if ((tapPoints.Last().OriginalSource as System.Windows.DependencyObject).FindRecursiveParentByName<System.Windows.Controls.StackPanel>("ItemButtons", includeSelf: true) != null) return;
                var item = GetItemInPoint(lastTap);
                if (item != null)
                {
                    // The LauncherItem is read from the DataContext of the presenter's first
                    // FrameworkElement child, not from the presenter itself.
                    var data = item.FindRecursiveChild<System.Windows.FrameworkElement>().DataContext as LauncherItem;
                    if (data != null)
                    {
                        // A tap bounces a tile that has a LauncherItem as its data context, then runs
                        // the item (its program or its command).
                        item.Bounce(0.8, (eo, p) => data.Run(), true);
                    }
                }
            }
        }
     
        private void Hold(object sender, ParamRoutedEventArgs<object> e)
        {
            // With item management turned off, a hold does nothing, so tiles cannot be dragged.
            if (!ApplicationManager.Default.ManageItemsInLauncher) return;
            TapPoint tep = e.Parameter as TapPoint;
            if (tep != null)
            {
                System.Windows.Point lastTap = tep.StartPoint;
                System.Windows.Controls.ContentPresenter cp = GetItemInPoint(lastTap);
                if (cp != null)
                {
                    // The tile whose item Key equals appGuid is never dragged; every other tile
                    // under the point is.
                    if ((cp.DataContext as LauncherItem)?.Key == appGuid) return;
                    this.StartDragItem(cp, tep);
                }
            }
        }
        private System.Windows.Controls.ContentPresenter GetItemInPoint(System.Windows.Point windowPoint)
        {
            // Only visible, enabled presenters of a tile (a LauncherItem) are collected, not the
            // calendar's or tutorial's own, and the search goes at most 15 levels deep.
            var items = this.CenterContainer.FindRecursiveChilds<System.Windows.Controls.ContentPresenter>(q0=>{return(q0.IsVisible && q0.IsEnabled && q0.Content is LauncherItem);}, 15);
            if (items != null && items.Count > 0)
            {
                foreach (var item in items)
                {
                    // The window point is translated into each presenter's own coordinates before
                    // hit-testing. The first presenter, in the search's order, that contains the
                    // point is returned. If none does, the result is null.
                    System.Windows.Point itemPoint = this.TranslatePoint(windowPoint, item);
                    if (item.IsVisible && item.IsEnabled)
                    {
                        bool isInHitTarget = item.IsPointOverElement(itemPoint);
                        if (isInHitTarget)
                        {
                            System.Windows.Controls.ContentPresenter output = item;
                            return output;
                        }
                    }
                }
                return null;
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Returns the container of the first ItemsControl (searched up to 7 levels deep) whose
        /// Items holds data, or null. In WPF, ContainerFromIndex gives null when no container has
        /// been generated for that index.
        /// </summary>
        private System.Windows.Controls.ContentPresenter FindItemFromData(LauncherItem data)
        {
            foreach (var itemC in this.CenterContainer.FindRecursiveChilds<System.Windows.Controls.ItemsControl>(null, 7))
            {
                      int index = itemC.Items.IndexOf(data);
                if (index >= 0)
                {
                    System.Windows.Controls.ContentPresenter result = itemC.ItemContainerGenerator.ContainerFromIndex(index) as System.Windows.Controls.ContentPresenter;
                    return result;
                }
            }
            return null;
        }
        private void MakeItemVisible(LauncherItem data)
        {
            // The item's page is its Position divided by ItemsInPage.
            double pageOfItem = data.Position / this.ItemsInPage;
            // CurrentPage is eased toward that page with a sine ease-out over 0.3, only when it
            // differs from the current page.
            if (pageOfItem != this.CurrentPage) ArtefactAnimator.AddEase(this, CurrentPageProperty, pageOfItem, 0.3, AnimationTransitions.SineEaseOut);
        }
        private LauncherWindow.ReleasePosition GetReleasePositionFromRect(System.Windows.Rect releaseRect)
        {
            // Only the centre of the release rectangle decides the drop. A centre outside the
            // pages area returns null.
            System.Windows.Point releasePoint = releaseRect.Center();
            // The release rectangle is in window coordinates, so the areas are measured there too.
            System.Windows.Rect visibleButtonsArea = this.PagesContainer.GetBounds(this);
            if (visibleButtonsArea.Contains(releasePoint))
            {
                List<Tuple<ReleasePosition,double>> releasePositions = new List<Tuple<ReleasePosition,double>>();
               
                    // CurrentPage can be fractional while it animates, so it is rounded. For
                    // example, 1.6 gives 2, and with a calendar this becomes page 1 of the slot
                    // pages.
                    int currentPage = (int)Math.Round(this.CurrentPage, 0);
                // The tutorial page that stands before the calendar (DrawItems) holds no slots.
                if (ApplicationManager.Default.HasCalendar)
                {
                        currentPage--;
                }
                // When fixed items are shown on page 0, the drop can only land on a fixed item.
                // Any other point on that page returns null, and the page grid below is not tried.
                // The calendar's tiles (its ButtonsList) are the fixed items.
                if (currentPage == 0 && ApplicationManager.Default.HasCalendar)
                {
                    //The releasePoint is somewhere in a fixed area
                    System.Windows.Controls.ItemsControl fixedItemsCtl = this.PagesContainer.FindRecursiveChildByName<System.Windows.Controls.ItemsControl>("ButtonsList");
                    if (fixedItemsCtl != null)
                    {
                        System.Windows.Rect fixedButtonsArea = fixedItemsCtl.GetBounds(this);
                        if (fixedButtonsArea.Contains(releasePoint))
                        {
                            foreach (System.Windows.Controls.ContentPresenter _item in fixedItemsCtl.FindRecursiveChilds<System.Windows.Controls.ContentPresenter>(null, 1000))
                            {
                                System.Windows.Point itemReleasePoint = this.TranslatePoint(releasePoint, _item);
                                if (_item.IsPointOverElement(itemReleasePoint))
                                {
                                    System.Windows.Rect _itemBounds = _item.GetBounds(this);
                                    System.Windows.Point _itemPoint = _itemBounds.Center();
                                    LauncherWindow.ReleasePosition fixedItemReleasePosition = new LauncherWindow.ReleasePosition
                                    {
                                      Container = LauncherContainerType.Fixed,
                                        Index = (_item.DataContext as LauncherItem).Position,
                                        Page = 0
                                    };
                                    // A drop at or right of the fixed tile's centre is marked R,
                                    // left of it L. Index is the dropped-on item's Position, not
                                    // the presenter's order.
                                    if (releasePoint.X >= _itemPoint.X)
                                    {
                                        fixedItemReleasePosition.Direction = "R";
                                    }
                                    else
                                    {
                                        fixedItemReleasePosition.Direction = "L";
                                    }
                                    return fixedItemReleasePosition;
                                }
                            }
                        }
                    }
                    return null;
                }
                // Grid cells are measured from the PagesContainer's origin, so the release point
                // is moved into that space.
                System.Windows.Point releasePointInPagesContainer = this.TranslatePoint(releasePoint, this.PagesContainer);
                        int i = 0;
                    while (i<this.ItemsInPage)
                {
                    System.Windows.Rect innerRect = new System.Windows.Rect();
                    innerRect.Height = this.RowHeight;
                    innerRect.Width = this.RowWidth;
                    // Slot i sits in column i % ItemsInRow and row i / ItemsInRow. For example,
                    // with ItemsInRow 4, RowWidth 200 and RowHeight 150, slot 5 spans from
                    // (200,150) and has its centre at (300,225).
                    int Left = (i % this.ItemsInRow) * this.RowWidth;
                    innerRect.X = Left;
                    int Top = (i / this.ItemsInRow) * this.RowHeight;
                    innerRect.Y = Top;
                    System.Windows.Point p = innerRect.Center();
                    // Every slot on the page is scored by the distance from the release point to
                    // the slot's centre. The point need not lie inside any cell.
                    double distance = releasePointInPagesContainer.GetDistance(p);
                    releasePositions.Add(new Tuple<ReleasePosition, double>(new ReleasePosition
                    {
                        Container = LauncherContainerType.Pages,
                        Index = i,
                        Page = currentPage,
                        Direction = releasePointInPagesContainer.X < p.X ? "L" : "R"
                    }, distance));
                    i++;
                }

                // The nearest slot centre wins. OrderBy is stable, so on equal distances the lower
                // index is chosen.
                var res= releasePositions.OrderBy(dis => dis.Item2).Select(x=>
                        x.Item1).FirstOrDefault();
                if (res != null)
                { 
                    return res;
                }
                else
                {
                    // This is reached only when no slot was scored, that is, when ItemsInPage is
                    // zero or less. The drop then falls back to slot 0 on the current page, on its
                    // left.
                    var r0 = new ReleasePosition();
                    r0.Container = LauncherContainerType.Pages;
                    r0.Index = 0;
                    r0.Page = currentPage;
                    r0.Direction= "L";
                    return r0;
                }
                }
            else
            {
                return null;
            }
        }
        private void ItemsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Any change to the items collection, whatever its kind, redraws all tiles.
            this.DrawItems();
        }
    }
}
