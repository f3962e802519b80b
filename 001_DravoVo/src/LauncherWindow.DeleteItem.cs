using Artefact.Animation;

using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using DravoVo.Utils;

namespace DravoVo
{
    public partial class LauncherWindow : BaseWindow
    {
        /// <summary>
        /// Wires drag-to-reorder for one tile; all drag state lives in these captured locals, so
        /// each tile gets its own independent drag session.
        /// </summary>
#if OTHER_VERSION // nothing calls it (Hold drags through StartDragItem); winState/WindowLayoutState, RestoreState, Bounds and Timeout.IsRunning/Restart exist nowhere (README)
        void InitializeDrag(ContentPresenter element)
        {
            ContentControl dragElement = null;
            bool dragStarted = false;
            Point windowPoint = new Point(0, 0);
            Rect startBounds = new Rect();
            Timeout movePageTimer = new Timeout() { Duration = TimeSpan.FromSeconds(1) };

            // Declared null first so the handlers below can refer to each other before the lambdas
            // are assigned.
            Action stop = null;
            Action<InputEventArgs> inputDown = null;
            Action<InputEventArgs> inputMove = null;
            Action<InputEventArgs> inputUp = null;

            // The move handlers are kept in named variables so the exact same delegate can be
            // unsubscribed later; a fresh lambda would never detach.
            EventHandler<TouchEventArgs> touchMove = (s, e) => inputMove(e);
            MouseEventHandler mouseMove = (s, e) => inputMove(e);
            RoutedEventHandler unloaded = (s, e) => stop();

            // Tears the drag down fully, runs when the tile unloads mid-drag or when the release
            // slot cannot be found or shown.
            stop = () =>
            {
                movePageTimer.Stop();
                TouchMove -= touchMove;
                MouseMove -= mouseMove;

                if (element != null)
                {
                    element.Unloaded -= unloaded;
                    element.Opacity = 1;
                }

                if (dragElement != null)
                    this.MQuerysContainer.Children.Remove(dragElement);

                this.ResetMaxPage();

                dragStarted = false;
            };

            inputDown = e =>
            {
                var pagePos = e.GetPosition(this);
                if (e.IsOverElement(this.PagesContainer) && e.IsOverElement(element))
                {
                    var p = e.GetPosition(this.PagesContainer);

                    // Outside edit mode the press is left unhandled, so a normal tap still reaches
                    // the tile.
                    if (this.winState == WindowLayoutState.OnEdit)
                    {
                        e.Handled = true;
                        this.PointToScreen(p);
                        windowPoint = e.GetPosition(this);
                        startBounds = (this.RestoreState == WindowState.Normal ? this.RestoreBounds : this.Bounds);

                        dragElement = new ContentControl() { Content = element.Content, DataContext = element.DataContext, Width = element.Width, Height = element.Height };
                        dragElement.Style = (Style)this.FindResource("LauncherDragger");

                        this.MQuerysContainer.Children.Add(dragElement);
                        // Positions the floating copy relative to the window bounds captured at
                        // press time, the same formula the move handler uses, so the copy does not
                        // jump on the first move.
                        Canvas.SetTop(dragElement, startBounds.Y + pagePos.Y - windowPoint.Y);
                        Canvas.SetLeft(dragElement, startBounds.X + pagePos.X - windowPoint.X);

                        dragElement.UpdateLayout();

                        // Move handlers are attached only after a press, so pointer motion without
                        // a press costs nothing.
                        TouchMove += touchMove;
                        MouseMove += mouseMove;
                    }
                }
             };

            inputMove = e =>
            {
                Point pagePos = e.GetPosition(this);
                double x = startBounds.X + pagePos.X - windowPoint.X;
                double y = startBounds.Y + pagePos.Y - windowPoint.Y;

                // A 20 unit dead zone separates a tap from a drag; once passed, dragStarted keeps
                // the copy following even back inside the zone.
                if (dragStarted || Math.Abs(x - startBounds.X) > 20 || Math.Abs(y - startBounds.Y) > 20)
                {
                    dragElement.Opacity = 0.75;
                    dragElement.OffsetTo(x, y, 0.1, AnimationTransitions.SineEaseOut);

                    dragStarted = true;
                    e.Handled = true;
                }

                if (dragStarted && e.IsOverElement(this.PagesContainer))
                {
                    Point p = e.GetPosition(this.PagesContainer);
                    // Hovering within 30 units of either edge of the pages area arms the one
                    // second page-turn timer; it is restarted only when not already running, so
                    // keeping still at the edge still lets it fire.
                    if (p.X < 30 || p.X > PagesContainer.ActualWidth - 30)
                    {
                        if (!movePageTimer.IsRunning)
                            movePageTimer.Restart();
                    }
                    else
                        movePageTimer.Stop();
                }
            };

            inputUp = e =>
            {
                movePageTimer.Stop();

                TouchMove -= touchMove;
                MouseMove -= mouseMove;

                if (dragStarted)
                {
                    dragStarted = false;
                    e.Handled = true;

                    dragElement.Opacity = 1;

                    LauncherItem srcItem = dragElement.DataContext as LauncherItem;
                    // The old tile is detached before the move because reordering can unload it,
                    // which would otherwise call stop mid-release.
                    element.Unloaded -= unloaded;
                    this.MoveElementToReleasePosition(srcItem, this.GetReleasePositionFromRect(dragElement.GetBounds(this)));

                    // The moved item may now be shown by a different presenter, so the tile is
                    // looked up again by its data.
                    element = this.FindItemFromData(srcItem);
                    if (element != null)
                    {
                        element.Unloaded += unloaded;
                        element.UpdateLayout();

                        Rect bounds = element.GetBounds(this);
                        // The copy animates into the new slot only when the tile is visible with a
                        // real size; otherwise the drag ends at once.
                        if (element.IsVisible && bounds.Width > 0)
                        {
                            // The real tile stays hidden while the copy slides over it.
                            element.Opacity = 0;
                            dragElement.OffsetTo(bounds.X, bounds.Y, 0.3, AnimationTransitions.SineEaseOut);

                            // Once the slide ends the copy is dropped and the real tile shown again.
                            var copy = dragElement;
                            var tile = element;
                            dragElement = null;
                            Task.Delay(TimeSpan.FromSeconds(0.3)).ContinueWith(_ =>
                            {
                                this.MQuerysContainer.Children.Remove(copy);
                                tile.Opacity = 1;
                            }, TaskScheduler.FromCurrentSynchronizationContext());
                        }
                        else
                        {
                            stop();
                        }
                    }
                    else
                    {
                        stop();
                    }

                    this.ResetMaxPage();
                }
                else if (dragElement != null)
                {
                    this.MQuerysContainer.Children.Remove(dragElement);
                    dragElement = null;
                }
            };

            EventHandler<TouchEventArgs> touchDown = (s, e) => inputDown(e);
            MouseButtonEventHandler mouseDown = (s, e) => inputDown(e);
            EventHandler<TouchEventArgs> touchUp = (s, e) => inputUp(e);
            MouseButtonEventHandler mouseUp = (s, e) => inputUp(e);
            Action attach = () => { TouchDown += touchDown; MouseDown += mouseDown; TouchUp += touchUp; MouseUp += mouseUp; };
            Action detach = () => { TouchDown -= touchDown; MouseDown -= mouseDown; TouchUp -= touchUp; MouseUp -= mouseUp; };

            attach();

            // The window's handlers go with the tile: removed when it unloads, added again when it
            // loads.
            element.Unloaded += (s, e) => detach();
            element.Loaded += (s, e) => { detach(); attach(); };

            element.Unloaded += unloaded;
        }
#endif

        private async void Filter_TouchStart(object sender, MouseButtonEventArgs e)
        {
            var x = sender as FrameworkElement;
            try
            {
                // Blocks repeat touches on this element while the delay and prompt are pending;
                // finally restores it even when an error is swallowed.
                x.IsHitTestVisible = false;

                // Await 500 milliseconds to allow the filter to finish working.
                await Task.Delay(500);

                if (!this.isClosing)
                {
                    var result = PromptDialog.Prompt(this, LanguageDictionary.Default.GetValue("LauncherDeleteItem"), null);

                    if (result == true)
                    {
                        var item = x.DataContext as LauncherItem;
                        if (item != null)
                            LauncherManager.Default.Items.Remove(item);
                    }
                }
            }
            catch { }
            finally
            {
                x.IsHitTestVisible = true;
            }
        }
    }
}
