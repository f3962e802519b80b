/*
 * Extends a WPF ListBox with item-level tap, double-tap and hold events, a custom selection mode,
 * a two-way bound `Selected` list and drag-out of items. The Loaded handler subscribes to the
 * Gesture taps and to container-generation status. Once containers exist, a debounced status
 * handler pushes `Selected` into the item containers. After that first push, SelectionChanged
 * copies the containers' selection back into `Selected`. Drag-out is a set of closures that share
 * one overlay canvas and a manipulator element. Their detach delegate is kept in the control's
 * storage under "DragOutManipulators" so that `IsDragOutEnabled` can undo them.
 */
namespace DravoVo
{
	using Artefact.Animation;
	using DravoVo.Utils;
	using System;
	using System.Collections;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Controls.Primitives;
	using System.Windows.Input;
	using System.Windows.Media;
	using System.Windows.Shapes;

	public partial class ListBoxEx : ListBox
	{
		private DependencyPropertyChangedEventHandler itemsSourceChanged;
		public event DependencyPropertyChangedEventHandler ItemsSourceChanged { add { this.itemsSourceChanged += value; } remove { this.itemsSourceChanged -= value; } }
		protected override void OnItemsSourceChanged(System.Collections.IEnumerable oldValue, System.Collections.IEnumerable newValue)
		{
			base.OnItemsSourceChanged(oldValue, newValue);
			// Copying to a local means an unsubscribe between the null check and the call cannot
			// leave a null delegate to invoke.
			var handler = this.itemsSourceChanged;
			if (handler == null)
			{
				return;
			}
			// The event args reuse `ItemsSourceProperty`, so handlers get the old and new source
			// as if a dependency property had changed.
			handler(this, new DependencyPropertyChangedEventArgs(ItemsSourceProperty, oldValue, newValue));
		}
	}
	public partial class ListBoxEx : ListBox
	{
		private TapItemEventHandler itemTap;
		/// <summary>
		/// Raised from the ListBoxItem that was tapped and bubbles up through this control, while
		/// the CLR `ItemTap` event fires only on this control.
		/// </summary>
		public static readonly RoutedEvent ItemTapEvent = EventManager.RegisterRoutedEvent("ItemTap", RoutingStrategy.Bubble, typeof(TapItemEventHandler), typeof(ListBoxEx));
		public event TapItemEventHandler ItemTap { add { this.itemTap += value; } remove { this.itemTap -= value; } }
		/// <summary>
		/// Elements that are not a FrameworkElement are ignored without error.
		/// </summary>
		public static void AddItemTapHandler(DependencyObject d, TapItemEventHandler handler)
		{
			if (d is FrameworkElement f && f != null)
			{
				f.AddHandler(ListBoxEx.ItemTapEvent, handler);
			}
		}
		public static void RemoveItemTapHandler(DependencyObject d, TapItemEventHandler handler)
		{
			if (d is FrameworkElement f && f != null)
			{
				f.RemoveHandler(ListBoxEx.ItemTapEvent, handler);
			}
		}
	}
	public partial class ListBoxEx : ListBox
	{
		private TapItemEventHandler itemDoubleTap;
		/// <summary>
		/// Raised from the double-tapped ListBoxItem and bubbles like `ItemTapEvent`.
		/// </summary>
		public static readonly RoutedEvent ItemDoubleTapEvent = EventManager.RegisterRoutedEvent("ItemDoubleTap", RoutingStrategy.Bubble, typeof(TapItemEventHandler), typeof(ListBoxEx));
		public event TapItemEventHandler ItemDoubleTap { add { this.itemDoubleTap += value; } remove { this.itemDoubleTap -= value; } }
		public static void AddItemDoubleTapHandler(DependencyObject d, TapItemEventHandler handler)
		{
			if (d is FrameworkElement f && f != null)
			{
				f.AddHandler(ListBoxEx.ItemDoubleTapEvent, handler);
			}
		}
		public static void RemoveItemDoubleTapHandler(DependencyObject d, TapItemEventHandler handler)
		{
			if (d is FrameworkElement f && f != null)
			{
				f.RemoveHandler(ListBoxEx.ItemDoubleTapEvent, handler);
			}
		}
	}
	public partial class ListBoxEx : ListBox
	{
		private TapItemEventHandler itemHold;
		/// <summary>
		/// Raised from the held ListBoxItem and bubbles like `ItemTapEvent`.
		/// </summary>
		public static readonly RoutedEvent ItemHoldEvent = EventManager.RegisterRoutedEvent("ItemHold", RoutingStrategy.Bubble, typeof(TapItemEventHandler), typeof(ListBoxEx));
		public event TapItemEventHandler ItemHold { add { this.itemHold += value; } remove { this.itemHold -= value; } }
		public static void AddItemHoldHandler(DependencyObject d, TapItemEventHandler handler)
		{
			if (d is FrameworkElement f && f != null)
			{
				f.AddHandler(ListBoxEx.ItemHoldEvent, handler);
			}
		}
		public static void RemoveItemHoldHandler(DependencyObject d, TapItemEventHandler handler)
		{
			if (d is FrameworkElement f && f != null)
			{
				f.RemoveHandler(ListBoxEx.ItemHoldEvent, handler);
			}
		}
	}
	public partial class ListBoxEx : ListBox
	{
		/// <summary>
		/// Single and Button map to the base Single mode, and Multiple and One map to the base
		/// Multiple mode. In One mode, SelectionChanged then trims the selection back to the newest
		/// item.
		/// </summary>
		public enum SelectedMode : int
		{
			Single = 0,
			Multiple = 1,
			One = 3,
			Button = 4
		}
		/// <summary>
		/// Hides the base `SelectionMode` with `new`. Until a value is set, the callback does not
		/// run and the base property keeps its own default.
		/// </summary>
		public static DependencyProperty SelectionModeProperty = DependencyProperty.Register("SelectionMode", typeof(SelectedMode), typeof(ListBoxEx), new PropertyMetadata(OnSelectionModeChanged));
		public new SelectedMode SelectionMode { get => (SelectedMode)this.GetValue(SelectionModeProperty); set => this.SetValue(SelectionModeProperty, value); }
		private static void OnSelectionModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => (d as ListBoxEx).OnSelectionModeChanged((SelectedMode)e.NewValue);
		/// <summary>
		/// Example: One becomes base Multiple so a new click adds to the selection, and the older
		/// items are then deselected in `Control_SelectionChanged`.
		/// </summary>
		private void OnSelectionModeChanged(SelectedMode value)
		{
			if (value == SelectedMode.Button || value == SelectedMode.Single)
			{
				base.SelectionMode = System.Windows.Controls.SelectionMode.Single;
				return;
			}
			base.SelectionMode = System.Windows.Controls.SelectionMode.Multiple;
		}
		/// <summary>
		/// Mirror of the selected data items, not containers. Any new list instance assigned here
		/// runs `UpdateSelections`, which pushes the list into the containers.
		/// </summary>
		public IList Selected { get => (IList)this.GetValue(SelectedProperty); set => this.SetValue(SelectedProperty, value); }
		public static readonly DependencyProperty SelectedProperty = DependencyProperty.Register(nameof(Selected), typeof(IList), typeof(ListBoxEx), new PropertyMetadata(OnSelectedChanged));
		private static void OnSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => (d as ListBoxEx).UpdateSelections();
		/// <summary>
		/// Lets a new selection change cancel the pending Button-mode reset, so only the latest
		/// selection's timer clears it.
		/// </summary>
		private CancellationTokenSource cancelSelectionToken;
		/// <summary>
		/// Debounces container-generation status changes in `ItemContainerGenerator_StatusChanged`.
		/// </summary>
		private CancellationTokenSource cancelItemContainerGenerator;
		public ListBoxEx()
		{
			this.Loaded += this.Control_Load;
		}
		/// <summary>
		/// Loaded can fire more than once, so each handler is removed before it is added to avoid
		/// duplicate subscriptions. The status handler is also called directly so containers that
		/// were already generated get their selection applied.
		/// </summary>
		private void Control_Load(object sender, RoutedEventArgs e)
		{
			Gesture.SetIsTapEnabled(this, true);
			Gesture.RemoveTapHandler(this, this.Tap);
			Gesture.AddTapHandler(this, this.Tap);
			Gesture.RemoveDoubleTapHandler(this, this.DoubleTap);
			Gesture.AddDoubleTapHandler(this, this.DoubleTap);
			Gesture.RemoveHoldHandler(this, this.Hold);
			Gesture.AddHoldHandler(this, this.Hold);
			if (this.Selected == null)
			{
				var selected = new List<object>(this.SelectedItems.Cast<object>());
				// Assigning `Selected` runs `UpdateSelections` through the property callback.
				this.Selected = selected.ToList();
			}
			this.ItemContainerGenerator.StatusChanged -= this.ItemContainerGenerator_StatusChanged;
			this.ItemContainerGenerator.StatusChanged += this.ItemContainerGenerator_StatusChanged;
			this.ItemContainerGenerator_StatusChanged(this.ItemContainerGenerator, EventArgs.Empty);
		}
		/// <summary>
		/// Only attached by `UpdateSelections`, so selection changes are not mirrored into
		/// `Selected` until that has run once. Each call assigns a fresh list, which runs
		/// `UpdateSelections`. That method detaches this handler while it writes containers, so the
		/// two do not recurse.
		/// </summary>
		private async void Control_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (this.cancelSelectionToken != null)
			{
				this.cancelSelectionToken.TryCancel();
			}
			var selectedItems = new List<object>(this.SelectedItems.Cast<object>());
			this.Selected = selectedItems.ToList();
			// Button mode acts as a momentary press: the selection is cleared after 800 ms.
			// Setting SelectedIndex to -1 raises this handler again with no items, so no new timer
			// starts.
			if (this.SelectionMode == SelectedMode.Button && selectedItems.Count >= 1)
			{
				this.cancelSelectionToken = new CancellationTokenSource();
				var token = this.cancelSelectionToken.Token;
				await Task.Delay(800);
				if (!token.IsCancellationRequested)
				{
					this.SelectedIndex = -1;
				}
				return;
			}
			// Example in One mode: with A selected, clicking B gives selectedItems [A, B] and
			// AddedItems [B], so A is deselected. That raises another pass that leaves `Selected`
			// as [B].
			var isMultiSelect = this.SelectionMode == SelectedMode.One;
			if (isMultiSelect)
			{
				if (selectedItems.Count > 1 && e.AddedItems.Count > 0)
				{
					var selected = e.AddedItems[0];
					selectedItems.Where(item => !object.Equals(item, selected)).ToList().ForEach(this.ClearItemSelection);
				}
			}
		}
		/// <summary>
		/// Does nothing before load. Detaching SelectionChanged stops the IsSelected writes below
		/// from being copied back into `Selected` mid-update.
		/// </summary>
		private void UpdateSelections()
		{
			if (!this.IsLoaded)
			{
				return;
			}
			this.SelectionChanged -= this.Control_SelectionChanged;
			var items = this.GetListBoxItems();
			if (items != null)
			{
				items.ForEach(this.UpdateItemSelection);
			}
			this.SelectionChanged += this.Control_SelectionChanged;
		}
		/// <summary>
		/// Returns null when Items is empty or no containers are found. `IsOwnItemContainer` drops
		/// containers of nested list boxes. Results are sorted by ZIndex, highest first, so hit
		/// tests below find the topmost item first.
		/// </summary>
		public List<ListBoxItem> GetListBoxItems()
		{
			if (this.Items == null || this.Items.Count <= 0) { return null; }
			var containers = this.FindRecursiveChilds<ListBoxItem>(this.IsOwnItemContainer, 10);
			if (containers == null) { return null; }
			return containers.OrderByDescending(item => Panel.GetZIndex(item).ToInteger()).ToList();
		}
		/// <summary>
		/// windowPoint is in window coordinates and is translated into each item. Returns the first
		/// topmost item that is hit-test visible, enabled, visible and under the point, or null
		/// when there is no window.
		/// </summary>
		public ListBoxItem GetActiveListBoxItemFromPoint(Point windowPoint)
		{
			var window = Window.GetWindow(this);
			if (window != null)
			{
				var items = this.GetListBoxItems();
				if (items?.Count > 0)
				{
					foreach (var el in items)
					{
						if (!el.IsHitTestVisible) { continue; }
						if (!el.IsEnabled) { continue; }
						if (!el.IsVisible) { continue; }
						var pointForElement = window.TranslatePoint(windowPoint, el);
						if (!el.IsPointOverElement(pointForElement)) { continue; }
						return el;
					}
				}
			}
			return null;
		}
		/// <summary>
		/// Same search as `GetActiveListBoxItemFromPoint` but without the visibility, enabled and
		/// hit-test filters.
		/// </summary>
		public ListBoxItem GetListBoxItemFromPoint(Point windowPoint)
		{
			var window = Window.GetWindow(this);
			if (window != null)
			{
				var items = this.GetListBoxItems();
				if (items?.Count > 0)
				{
					foreach (var el in items)
					{
						var pointForElement = window.TranslatePoint(windowPoint, el);
						if (!el.IsPointOverElement(pointForElement)) { continue; }
						return el;
					}
				}
			}
			return null;
		}
		/// <summary>
		/// Every status change cancels the previous pending call, even one that is not
		/// ContainersGenerated. Only a ContainersGenerated status that sees no further change
		/// within 50 ms reaches `UpdateSelections`.
		/// </summary>
		private async void ItemContainerGenerator_StatusChanged(object s, EventArgs e)
		{
			if (this.cancelItemContainerGenerator != null)
			{
				this.cancelItemContainerGenerator.TryCancel();
			}
			this.cancelItemContainerGenerator = new CancellationTokenSource();
			var token = this.cancelItemContainerGenerator.Token;
			if (((ItemContainerGenerator)s).Status != GeneratorStatus.ContainersGenerated)
			{ return; }
			await Task.Delay(50);
			if (token.IsCancellationRequested)
			{ return; }
			this.UpdateSelections();
		}
		/// <summary>
		/// Items without a generated container are skipped and keep their selection state.
		/// </summary>
		private void ClearItemSelection(object item)
		{
			var listBoxItem = this.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;
			if (listBoxItem == null) { return; }
			listBoxItem.IsSelected = false;
		}
		/// <summary>
		/// Selects the container exactly when its Content is in `Selected`, and clears it
		/// otherwise. Any exception from the lookup or the assignment is swallowed.
		/// </summary>
		private void UpdateItemSelection(ListBoxItem listBoxItem)
		{
			try
			{
				var contains = false;
				if (this.Selected != null)
				{
					contains = this.Selected.Contains(listBoxItem.Content);
				}
				if (!contains)
				{
					listBoxItem.IsSelected = false;
					return;
				}
				listBoxItem.IsSelected = true;
			}
			catch { }
		}
		/// <summary>
		/// A container belongs to this list only if its Content is one of this control's own Items.
		/// </summary>
		private bool IsOwnItemContainer(ListBoxItem item)
		{
			return this.Items.Contains(item.Content);
		}
		/// <summary>
		/// Uses the start point of the last tap in the list. In base Single mode a tap always
		/// selects, and in Multiple mode it toggles. The routed event and the CLR event get
		/// separate argument instances.
		/// </summary>
		private void Tap(object sender, ParamRoutedEventArgs<object> e)
		{
			if (e.Parameter is List<TapPoint> taps && taps.Count > 0)
			{
				var window = Window.GetWindow(this);
				if (window != null)
				{
					var tap = taps.Last();
					var windowPoint = tap.StartPoint;
					var item = this.GetActiveListBoxItemFromPoint(windowPoint);
					if (item != null)
					{
						item.IsSelected = base.SelectionMode == System.Windows.Controls.SelectionMode.Single || !item.IsSelected;
						item.RaiseEvent(new TapItemEventArgs(item, window.TranslatePoint(windowPoint, item), e.RoutedEvent, tap.OriginalSource) { RoutedEvent = ItemTapEvent });
						this.itemTap?.Invoke(this, new TapItemEventArgs(item, window.TranslatePoint(windowPoint, item), e.RoutedEvent, tap.OriginalSource));
					}
				}
			}
		}
		/// <summary>
		/// Needs at least two taps, and the previous tap's start point must also fall on the item
		/// under the last tap. Example: for taps [p1, p2], p1 is translated into that item's
		/// coordinates, and if it misses, two taps on different items raise nothing.
		/// </summary>
		private void DoubleTap(object sender, ParamRoutedEventArgs<object> e)
		{
			if (e.Parameter is List<TapPoint> taps && taps.Count >= 2)
			{
				var tap = taps.Last();
				var windowPoint = tap.StartPoint;
				var item = this.GetActiveListBoxItemFromPoint(windowPoint);
				if (item != null)
				{
					var window = Window.GetWindow(this);
					if (window != null)
					{
						var backWindowPoint = taps.ElementAt(taps.Count - 2).StartPoint;
						var back = window.TranslatePoint(backWindowPoint, item);
						if (item.IsPointOverElement(back))
						{
							item.RaiseEvent(new ParamRoutedEventArgs<object>(e.Parameter, ItemDoubleTapEvent));
							this.itemDoubleTap?.Invoke(this, new TapItemEventArgs(item, window.TranslatePoint(windowPoint, item), e.RoutedEvent, tap.OriginalSource));
						}
					}
				}
			}
		}
		/// <summary>
		/// Unlike tap and double tap, the hold parameter is a single TapPoint, not a list.
		/// </summary>
		private void Hold(object sender, ParamRoutedEventArgs<object> e)
		{
			var tap = e.Parameter as TapPoint;
			if (tap != null)
			{
				var item = this.GetActiveListBoxItemFromPoint(tap.StartPoint);
				if (item != null)
				{
					var windowPoint = tap.StartPoint;
					var window = Window.GetWindow(this);
					if (window != null)
					{
						item.RaiseEvent(new ParamRoutedEventArgs<object>(e.Parameter, ItemHoldEvent));
						this.itemHold?.Invoke(this, new TapItemEventArgs(item, window.TranslatePoint(windowPoint, item), e.RoutedEvent, tap.OriginalSource));
					}
				}
			}
		}
		public event CancelParamEventHandler<ListBoxItem> DragItemStarting;
		public event EventHandler<Point> DragMoved;
		public event EventHandler<DragItems> DragItemsOut;
		public static DependencyProperty DragOutBrushProperty = DependencyProperty.Register(nameof(DragOutBrush), typeof(Brush), typeof(ListBoxEx));
		public Brush DragOutBrush { get => (Brush)this.GetValue(DragOutBrushProperty); set => this.SetValue(DragOutBrushProperty, value); }
		/// <summary>
		/// Existing wiring is always removed first, so setting true twice does not attach duplicate
		/// handlers.
		/// </summary>
		public static DependencyProperty IsDragOutEnabledProperty = DependencyProperty.Register(nameof(IsDragOutEnabled), typeof(bool), typeof(ListBoxEx), new FrameworkPropertyMetadata(OnIsDragOutEnabledChanged));
		public bool IsDragOutEnabled { get => (bool)this.GetValue(IsDragOutEnabledProperty); set => this.SetValue(IsDragOutEnabledProperty, value); }
		private static void OnIsDragOutEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => (d as ListBoxEx).OnIsDragOutEnabledChanged((bool)e.NewValue);
		private void OnIsDragOutEnabledChanged(bool value)
		{
			this.RemoveDragOutManipulations();
			if (value)
			{
				this.AddDragOutManipulations();
			}
		}
		/// <summary>
		/// UpDown or LeftRight selects which sideways movement cancels a drag in
		/// `manipulationDelta`.
		/// </summary>
		public static DependencyProperty DragDirectionProperty = DependencyProperty.Register(nameof(DragDirection), typeof(DragDirection), typeof(ListBoxEx));
		public DragDirection DragDirection { get => (DragDirection)this.GetValue(DragDirectionProperty); set => this.SetValue(DragDirectionProperty, value); }
		/// <summary>
		/// The closures below share dragContainer, window, scroller and manipulator element as
		/// captured locals. The delegate stored under "DragOutManipulators" is what
		/// `RemoveDragOutManipulations` later invokes.
		/// </summary>
		private void AddDragOutManipulations()
		{
			RoutedEventHandler registerEvents = null;
			RoutedEventHandler unregisterEvents = null;
			var storage = this.GetStorage();
			var parentManipulatorElement = (FrameworkElement)null;
			var multimediaScroller = (ScrollViewer)null;
			var window = (Window)null;
			Panel dragContainer = null;
			// Lazily creates an overlay Canvas in the first Panel found under the window, with
			// maximum ZIndex and spanning every grid row and column. For each selected item or
			// item under the pointer that `DragItemStarting` does not cancel, it adds a dashed
			// line and a 40x40 ring. Opacity starts at 0, so nothing shows before movement.
			EventHandler<ManipulationStartingEventArgs> manipulationStarting = (sender, e) =>
			{
				if (dragContainer == null)
				{
					var parent = Window.GetWindow(this).FindRecursiveChild<Panel>(null, 1000, false);
					dragContainer = new Canvas();
					Panel.SetZIndex(dragContainer, int.MaxValue);
					Grid.SetRowSpan(dragContainer, int.MaxValue);
					Grid.SetColumnSpan(dragContainer, int.MaxValue);
					parent.Children.Add(dragContainer);
				}
				if (dragContainer != null)
				{
					dragContainer.Children.Clear();
				}
				if (!e.IsOverElement(this)) { return; }
				var items = this.GetListBoxItems() ?? new List<ListBoxItem>();
				if (items.Count <= 0) { return; }
				dragContainer.Opacity = 0;
				foreach (var lstItem in items)
				{
					if (!lstItem.IsSelected && !e.IsOverElement(lstItem)) { continue; }
					var dItem = new CancelParamEventArgs<ListBoxItem>(lstItem);
					this.DragItemStarting?.Invoke(this, dItem);
					if (dItem.Cancel) { continue; }
					var itemBounds = lstItem.GetBounds(dragContainer);
					// The line starts at the item's centre, with x clamped to the list box.
					// Example: a centre at x=500 with the list spanning 100..400 gives x=400.
					var x = itemBounds.X + itemBounds.Width / 2;
					var bounds = this.GetBounds(dragContainer);
					x = Math.Max(bounds.Left, x);
					x = Math.Min(bounds.Right, x);
					var line = new Line { DataContext = lstItem.DataContext, Stroke = this.DragOutBrush, StrokeThickness = 1.5 };
					line.StrokeDashArray = new DoubleCollection(new double[] { 4, 2 });
					line.X1 = x;
					line.Y1 = itemBounds.Y + itemBounds.Height / 2;
					line.X2 = x;
					line.Y2 = itemBounds.Y + itemBounds.Height / 2;
					var touch = new Ellipse { Stroke = this.DragOutBrush, StrokeThickness = 1.5, Width = 40, Height = 40, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
					touch.NormalizeTransformGroup();
					dragContainer.Children.Add(line);
					dragContainer.Children.Add(touch);
				}
			};
			// While the overlay is still faint (opacity at most 0.5), a drag against DragDirection
			// clears it so the gesture can scroll instead. The test uses movement over 5 units,
			// rotated by the manipulator's rotation, and DragAngle from a ScrollViewerEx or 20
			// otherwise.
			EventHandler<ManipulationDeltaEventArgs> manipulationDelta = (sender, e) =>
			{
				if (dragContainer != null && dragContainer.Children.Count > 0 && dragContainer.Opacity <= 0.5)
				{
					Transformation2D decompose = null;
					if (parentManipulatorElement == null) { decompose = new Transformation2D(); } else { decompose = parentManipulatorElement.RenderTransform.Decompose2D(); }
					var delta = MathExtensions.RotateVector(e.CumulativeManipulation.Translation, decompose.Rotation);
					if (this.DragDirection == DragDirection.UpDown)
					{
						if (Math.Abs(delta.X) > 5)
						{
							var angle = multimediaScroller is ScrollViewerEx scrollerEx ? scrollerEx.DragAngle : 20;
							if (delta.IsRight(angle, 0) || delta.IsLeft(angle, 0))
							{
								dragContainer.Children.Clear();
							}
						}
					}
					else if (this.DragDirection == DragDirection.LeftRight)
					{
						// The LeftRight cancel applies only when the scroller's content is taller
						// than its viewport, that is, vertical scrolling is possible.
						if (multimediaScroller.ExtentHeight > multimediaScroller.ActualHeight && Math.Abs(delta.Y) > 5)
						{
							var angle = multimediaScroller is ScrollViewerEx scrollerEx ? scrollerEx.DragAngle : 20;
							if (delta.IsBottom(angle, 0) || delta.IsTop(angle, 0))
							{
								dragContainer.Children.Clear();
							}
						}
					}
				}
				if (dragContainer == null || dragContainer.Children.Count <= 0) { return; }
				// Inertia is ended immediately so the drag stops where the finger lifts.
				if (e.IsInertial)
				{
					e.Complete();
				}
				// Leaving the window aborts the drag and clears the selection.
				if (!window.IsPointOverElement(e.GetPosition(window)))
				{
					this.SelectedItems.Clear();
					dragContainer.Children.Clear();
					e.Complete();
				}
				// Opacity only grows and saturates at 1. Example: 75 units of travel gives 0.5,
				// and 300 units gives 1.
				dragContainer.Opacity = Math.Max(dragContainer.Opacity, Math.Min(e.CumulativeManipulation.Translation.Length / 150, 1));
				// Each line's end follows the pointer, and each ring is centred on it. `DragMoved`
				// reports the pointer in window coordinates once per ring per delta.
				foreach (var child in dragContainer.Children)
				{
					var position = e.GetPosition(dragContainer);
					if (child is Line line)
					{
						line.X2 = position.X;
						line.Y2 = position.Y;
						continue;
					}
					if (child is Ellipse touch)
					{
						var offset = new Point(position.X - touch.ActualWidth / 2, position.Y - touch.ActualHeight / 2);
						touch.OffsetTo(offset.X, offset.Y);
						var windowPoint = dragContainer.TranslatePoint(position, window);
						this.DragMoved?.Invoke(this, windowPoint);
					}
				}
				// Marking the delta handled stops the manipulator element from also scrolling or
				// moving.
				e.Handled = true;
			};
			// A drop outside this control raises `DragItemsOut` with the window drop point. Its
			// items are the DataContexts of the drawn lines plus any `Selected` items not already
			// among them. The selection is cleared if the overlay had faded in past 0.5, wherever
			// the drop landed.
			EventHandler<ManipulationCompletedEventArgs> manipulationCompleted = (sender, e) =>
			{
				if (dragContainer == null || dragContainer.Children.Count <= 0) { return; }
				var isOverThis = e.IsOverElement(this);
				if (!isOverThis)
				{
					var dropWindow = Window.GetWindow(this);
					var dropPoint = e.GetPosition(dropWindow);
					var lines = dragContainer.FindRecursiveChilds<Line>(null, 1000).Select(l => l.DataContext).ToList();
					if (this.Selected != null && this.Selected.Count > 0)
					{
						foreach (var selectedItem in this.Selected)
						{
							if (lines.Contains(selectedItem)) { continue; }
							lines.Add(selectedItem);
						}
					}
					if (this.DragItemsOut != null)
					{
						var dragItems = new DragItems { Point = dropPoint, Items = lines };
						this.DragItemsOut.Invoke(this, dragItems);
					}
				}
				if (dragContainer != null && dragContainer.Opacity > 0.5)
				{
					this.SelectedItems.Clear();
				}
				if (dragContainer != null)
				{
					dragContainer.Children.Clear();
				}
				e.Handled = true;
			};
			// Unsubscribes the three manipulation handlers and the Unloaded hook and unloads the
			// overlay. The overlay is nulled so the next start builds a new one.
			RoutedEventHandler detachEvents = (dx, de) =>
			{
				if (parentManipulatorElement != null)
				{
					parentManipulatorElement.ManipulationStarting -= manipulationStarting;
					parentManipulatorElement.ManipulationDelta -= manipulationDelta;
					parentManipulatorElement.ManipulationCompleted -= manipulationCompleted;
				}
				this.Unloaded -= unregisterEvents;
				if (dragContainer != null)
				{
					dragContainer.Unload();
				}
				dragContainer = null;
			};
			// Runs on every Loaded. The manipulator is the nearest ancestor with manipulation
			// enabled, else a child ScrollViewerEx, else this control. Unloaded runs
			// `detachEvents`, and the next Loaded attaches again.
			registerEvents = (s, e) =>
			{
				window = Window.GetWindow(this);
				multimediaScroller = this.FindRecursiveChild<ScrollViewer>(null, 1000, false);
				parentManipulatorElement = this.FindRecursiveParent<FrameworkElement>(el => el.IsManipulationEnabled, 1000, false);
				if (parentManipulatorElement == null)
				{
					parentManipulatorElement = this.FindRecursiveChild<ScrollViewerEx>(null, 1000, false);
					if (parentManipulatorElement == null)
					{
						parentManipulatorElement = this;
					}
				}
				parentManipulatorElement.InsertRouteEventHandler("ManipulationStarting", manipulationStarting, 0);
				parentManipulatorElement.InsertRouteEventHandler("ManipulationDelta", manipulationDelta, 0);
				parentManipulatorElement.InsertRouteEventHandler("ManipulationCompleted", manipulationCompleted, 0);
				unregisterEvents = detachEvents;
				this.Unloaded += unregisterEvents;
				// Replaces the stored entry with a delegate that also drops the Loaded
				// subscription, so removal undoes both.
				Utils.Extensions.AddOrUpdate<string, object>(storage, "DragOutManipulators", new RoutedEventHandler((us, ue) => { this.Loaded -= registerEvents; detachEvents(us, ue); }), null);
			};
			// If already loaded, wiring happens now as well as on later loads. Otherwise only the
			// Loaded subscription exists, and the stored delegate just removes it.
			if (this.IsLoaded)
			{
				this.InsertRouteEventHandler("Loaded", registerEvents, 0);
				registerEvents(this, null);
				return;
			}
			this.InsertRouteEventHandler("Loaded", registerEvents, 0);
			unregisterEvents = (s, e) =>
			{
				this.Loaded -= registerEvents;
			};
			Utils.Extensions.AddOrUpdate<string, object>(storage, "DragOutManipulators", unregisterEvents, null);
		}
		/// <summary>
		/// Takes the stored detach delegate out of storage and runs it. With no entry it does
		/// nothing.
		/// </summary>
		private void RemoveDragOutManipulations()
		{
			var storage = this.GetStorage();
			object u = null;
			if (!storage.TryRemove("DragOutManipulators", out u)) { return; }
			((RoutedEventHandler)u).Invoke(this, null);
		}
	}
}
