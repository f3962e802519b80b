/*
 * Extension helpers for WPF elements. The async method forces layout, then yields to the
 * dispatcher at ContextIdle, then waits for the ItemsControl's containers to be generated, so
 * callers can touch containers after awaiting it. The ancestry test walks the visual tree and
 * treats a StackingVisualPanel's PriorityVisuals as belonging to that panel. Reflection helpers
 * find event backing fields and compare a delegate's targets by qualified method name. Stop eases
 * a ViewportScrollViewer's Scale back to 1 while hit testing on the window is off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Threading.Tasks;
using System.Windows.Threading;
using Artefact.Animation;

namespace DravoVo.Utils
{
	public static partial class ControlExtensions
	{
		public static async Task ApplyMousePositionRelatedScaling(this ItemsControl itemsControl, Point? lastDragPoint, ViewportScrollViewer scrollViewer, CancellationToken cancel)
		{
			if (cancel.IsCancellationRequested)
				return;
			if (itemsControl != null)
			{
				itemsControl.UpdateLayout();
				// The empty callback queued at ContextIdle resumes only after work queued at
				// higher priorities has run, so the generator status read next reflects the layout
				// just forced.
				await Application.Current.Dispatcher.InvokeAsync(() =>
				{
				}, DispatcherPriority.ContextIdle);
				var generator = itemsControl.ItemContainerGenerator;
				if (generator.Status != System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
				{
					var source = new TaskCompletionSource<bool>();
					EventHandler action = null;
					// The handler is assigned inside this expression so the cancellation callback
					// below can unsubscribe the same instance.
					generator.StatusChanged += action = (s, e) =>
					{
						if (generator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
							source.TrySetResult(true);
					};
					// Cancellation removes the handler and cancels the task, so the await below
					// throws a cancellation exception instead of waiting forever.
					cancel.Register(() =>
					{
						generator.StatusChanged -= action;
						source.TrySetCanceled();
					});
					await source.Task;
				}
			}
		}

		public static bool IsDescendantOf(this DependencyObject obj, DependencyObject parent)
		{
			// An element counts as its own descendant.
			return obj == parent || IsAncestorOf(obj, parent);
		}

		static bool IsAncestorOf(this DependencyObject descendant, DependencyObject potentialAncestor)
		{
			var parent = descendant;
			while (parent != null)
			{
				if (parent.Equals(potentialAncestor))
				{
					return true;
				}
				// A node listed in the panel's PriorityVisuals matches even if it is not a visual
				// child of the panel.
				var sv = potentialAncestor as StackingVisualPanel;
				if (sv != null && sv.PriorityVisuals != null
					&& sv.PriorityVisuals.Contains(parent))
				{
					return true;
				}
				parent = VisualTreeHelper.GetParent(parent);
			}
			return false;
		}

		#region StarEventWatcher

		private static IEnumerable<FieldInfo> GetEventsName2(object obj, string eventName)
		{
			if (obj == null || string.IsNullOrEmpty(eventName))
				yield break;
			// Passing a Type inspects that type itself, which allows static events; any other
			// object is inspected by its runtime type.
			var type = obj is Type ? (Type)obj : obj.GetType();
			var events = type.GetEvents(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.IgnoreCase); // Get all the events of the type

			foreach (var e in events)
			{
				if (string.IsNullOrEmpty(eventName) || string.Equals(eventName, e.Name))
				{
					// The field named after the event plus "Event" is tried first; failing that, a
					// field with the event's own name.
					var field = e.DeclaringType.GetField(string.Format("{0}Event", e.Name), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.IgnoreCase);
					if (field == null)
						field = e.DeclaringType.GetField(e.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.IgnoreCase);
					if (field != null)
						yield return field;
				}
			}
		}

		#endregion StarEventWatcher

		public static string FullName(this MethodBase method)
		{
			if (method == null)
			{
				return string.Empty;
			}
			// For example, "DravoVo.Utils.ControlExtensions.Stop", built from ReflectedType rather
			// than DeclaringType.
			return method.ReflectedType.Namespace + '.' + method.ReflectedType.Name + '.' + method.Name;
		}

		public static bool RemoveHandlersWithSpecificMethodName(this Delegate del, string fullMethodName)
		{
			// This only reports whether any delegate in the invocation list has a method whose
			// FullName equals fullMethodName; the delegate itself is left unchanged.
			return del.GetInvocationList().Any(d => string.Equals(d.Method.FullName(), fullMethodName));
		}

		/// <summary>
		/// Exceptions are swallowed unless throwExeption is true; then the returned task carries them.
		/// </summary>
		public static async Task FireWithoutWarning(this Task task, bool throwExeption)
		{
			try
			{
				// ConfigureAwait(false) lets the rest run without returning to the caller's
				// synchronization context.
				await task.ConfigureAwait(false);
			}
			catch (Exception)
			{
				if (throwExeption)
					throw;
			}
		}

		public static void Stop(this FrameworkElement element, Action resetCache = null, Artefact.Animation.EaseObjectHandler onComplete = null)
		{
			var window = Window.GetWindow(element);
			// Hit testing on the whole window stays off until one of the two callbacks below turns
			// it back on.
			window.IsHitTestVisible = false;
			element.CacheMode = new BitmapCache();
			// Eases Scale from its current value to 1.0. Only the first callback forwards to
			// onComplete; both reset the cache and restore hit testing.
			element.Ease(ViewportScrollViewer.ScaleProperty, ((ViewportScrollViewer)element).Scale, 1.0, 2, Artefact.Animation.EasingFunctionBase.EasingMode.EaseOut | Artefact.Animation.EasingFunctionBase.EasingMode.LinearInterpolation,
				(ease, perc) =>
			{
				resetCache?.Invoke();
				if (onComplete != null)
					onComplete(ease, perc);
				window.IsHitTestVisible = true;
			},
				(s, e) =>
			{
				resetCache?.Invoke();
				window.IsHitTestVisible = true;
			}
			);
		}
	}
}
