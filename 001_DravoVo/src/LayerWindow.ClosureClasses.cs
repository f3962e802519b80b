/*
 * Holds the per-item state and event handlers that drive a page element's fullscreen view in the
 * layer window. When the element enters fullscreen, xh makes its list item interactive, opens the
 * element tools menu below it, hides the other screen elements and the ink canvas, and chains a
 * stop action that later detaches the menu and unload handlers. When fullscreen ends, the item
 * eases back to its start matrix and hit testing is restored on completion or cancel. The other
 * scopes select and focus elements on touch, announce added elements to the page, and rebuild
 * content once after data changes.
 */
using Artefact.Animation;
using DravoVo.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
namespace DravoVo
{
	public partial class LayerWindow : BaseWindow, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
	{
		private sealed partial class xh
		{
			internal void ApplyFullscreen()
			{
				// If the element is no longer fullscreen, any pending stop action runs instead,
				// which closes the tools menu and detaches its handlers.
				if (!inkPageElement.InFullscreen)
				{
					Action action = stopAction;
					if (action != null)
					{
						action();
					}
					return;
				}
				ToolsMenuScope scope = new ToolsMenuScope();
				scope.owner = this;
				listBoxItem.IsHitTestVisible = true;
				listBoxItem.SetValue(ManipulationUtils.IsInManipulationPropertyKey, false);
				listBoxItem.UpdateLayout();
				inkPageElement.SetManipulationData(ControlExtensions.GetTransformation2D(listBoxItem, fbo.pageElements), false, true);
				scope.closing = ud.enp ?? (ud.enp = new CancelEventHandler(ud.emg.epm));
				// The unload handler is cached in a field so the same delegate instance can later
				// be removed with -=.
				RoutedEventHandler unloaded = fbp;
				if (unloaded == null)
				{
					unloaded = (fbp = OnListBoxItemUnloaded);
				}
				scope.unloaded = unloaded;
				fbo.menuElementTools.Closing += scope.closing;
				listBoxItem.Unloaded += scope.unloaded;
				// The menu is centered horizontally, 30 units above the bottom margin; an 800x600
				// container with bottomMargin 50 puts it at (400, 520).
				fbo.OpenMenuElementTools(listBoxItem, new Point(fbo.drawContainer.ActualWidth / 2.0, fbo.drawContainer.ActualHeight - bottomMargin - 30.0), PopupPosition.CenterTop);
				// The previous stop action is kept and called first by the new one, so repeated
				// calls build a chain that unwinds every earlier menu.
				scope.oldStopAction = stopAction;
				stopAction = scope.Stop;
				fbo.fullScreenOverlay.AutoAlphaCollapsedTo(1.0);
				List<ListBoxItem> list = screenElements;
				if (list != null)
				{
					// Only the fullscreen item stays visible; every other item in the list is
					// hidden.
					list.ForEach(fbq ?? (fbq = UpdateScreenElementVisibility));
				}
				fbo.inkCanvas.Visibility = Visibility.Hidden;
			}

			internal void OnListBoxItemUnloaded(object sx, RoutedEventArgs ex)
			{
				Action action = stopAction;
				if (action != null)
				{
					action();
				}
			}

			internal void UpdateScreenElementVisibility(ListBoxItem item)
			{
				item.Visibility = ((listBoxItem != item) ? Visibility.Hidden : Visibility.Visible);
			}

			internal void OnInFullscreenChanged(object sx, bool updated)
			{
				ManipulationRestoreScope scope = new ManipulationRestoreScope();
				scope.owner = this;
				scope.updated = updated;
				// Only leaving fullscreen is handled; entering returns at once.
				if (inkPageElement.InFullscreen)
				{
					return;
				}
				inkPageElement.Tag = null;
				inkPageElement.InFullscreenChanged -= inFullscreenChanged;
				Action action = stopAction;
				if (action != null)
				{
					action();
				}
				ManipulationUtils.StopManipulation(listBoxItem);
				// Input is blocked and the item is flagged as in manipulation while it animates
				// back, so touches cannot fight the ease.
				listBoxItem.IsHitTestVisible = false;
				listBoxItem.SetValue(ManipulationUtils.IsInManipulationPropertyKey, true);
				object ease = ArtefactAnimator.AddEase(listBoxItem.RenderTransform, MatrixTransform.MatrixProperty, startMatrix, 0.6, AnimationTransitions.SineEaseOut, 0.0);
				// Completion restores hit testing and refreshes manipulation data; cancellation
				// only restores hit testing through ReleaseManipulation.
				Extensions.OnCompleteOrCancel((EaseObject)ease, scope.OnAnimationFinished, fbr ?? (fbr = ReleaseManipulation));
			}

			internal void ReleaseManipulation()
			{
				listBoxItem.IsHitTestVisible = true;
				listBoxItem.SetValue(ManipulationUtils.IsInManipulationPropertyKey, false);
			}
		}

		/// <summary>
		/// Keeps the delegates registered for one fullscreen session, so Stop can detach exactly
		/// those and close the menu.
		/// </summary>
		private sealed class ToolsMenuScope
		{
			public Action oldStopAction;

			public RoutedEventHandler unloaded;

			public CancelEventHandler closing;

			public xh owner;

			internal void Stop()
			{
				if (oldStopAction != null)
				{
					oldStopAction();
				}
				owner.listBoxItem.Unloaded -= unloaded;
				owner.fbo.menuElementTools.Closing -= closing;
				owner.fbo.menuElementTools.Close();
			}
		}

		private sealed class ManipulationRestoreScope
		{
			public bool updated;

			public xh owner;

			internal void OnAnimationFinished()
			{
				owner.listBoxItem.IsHitTestVisible = true;
				owner.listBoxItem.SetValue(ManipulationUtils.IsInManipulationPropertyKey, false);
				// When updated is true, the item's own manipulation data is refreshed; otherwise
				// the page element takes the item's transform relative to pageElements.
				if (updated)
				{
					ManipulationUtils.UpdateManipulationData(owner.listBoxItem);
					return;
				}
				owner.inkPageElement.SetManipulationData(ControlExtensions.GetTransformation2D(owner.listBoxItem, owner.fbo.pageElements), false, true);
			}
		}

		private sealed class PageElementItemScope
		{
			public InkPageElement inkPageElement;

			public LayerWindow window;

			public ListBoxItem listBoxItem;

			internal void AddElementToPage()
			{
				if (inkPageElement.IsDisposed)
				{
					return;
				}
				// If the backing file is missing, the item is removed from the current ink page
				// instead of being announced.
				if (File.Exists(inkPageElement.FileUrl))
				{
					listBoxItem.UpdateLayout();
					MeetingElement element = window.ToMeetingElement(inkPageElement);
					Messenger.Default.Notify("AppAddElementToPage", new object[] { window.CurrentWhiteboardPageKey, element, inkPageElement.FileUrl });
					return;
				}
				window.RemoveElementFromCurrentInkPage(listBoxItem, true);
			}

			internal void OnInFullscreenChanged(object sx, bool updated)
			{
				if (inkPageElement.InFullscreen)
				{
					window.BrowseToFullScreen(inkPageElement, updated, 0.6);
				}
			}

			internal void OnTouchDown(object sx, TouchEventArgs ex)
			{
				// Already selected elements are not reselected or refocused.
				if (window.SelectedPageElement == inkPageElement)
				{
					return;
				}
				window.SelectedPageElement = inkPageElement;
				listBoxItem.Focus();
			}

			internal void OnManipulationStarted(object sx, ManipulationStartedEventArgs ex)
			{
				if (window.SelectedPageElement == inkPageElement)
				{
					return;
				}
				window.SelectedPageElement = inkPageElement;
				listBoxItem.Focus();
			}
		}

		private sealed class DataChangedScope
		{
			public EventHandler dataChanged;

			public PageElementItemScope itemScope;

			internal void OnDataChanged(object sx, EventArgs ex)
			{
				// Unsubscribing first means content is rebuilt only once per subscription; the
				// returned task is not awaited.
				itemScope.inkPageElement.DataChanged -= dataChanged;
				ControlExtensions.Forget(itemScope.window.CreateContentAsync(itemScope.listBoxItem), true);
			}

			internal void OnUnloaded(object sx, RoutedEventArgs ex)
			{
				// Detaching on unload keeps a removed item from being rebuilt later.
				itemScope.inkPageElement.DataChanged -= dataChanged;
			}
		}

		private sealed class FullscreenScope
		{
			public EventHandler<bool> inFullscreenChanged;

			public PageElementItemScope itemScope;

			internal void OnUnloaded(object sx, RoutedEventArgs ex)
			{
				// Detaching on unload stops a removed item from reacting to later fullscreen
				// changes.
				itemScope.inkPageElement.InFullscreenChanged -= inFullscreenChanged;
			}
		}
	}
}
