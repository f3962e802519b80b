/*
 * Extension helpers for WPF windows, collections and ink. UpdateWithRange brings an
 * ObservableCollection into line with a source sequence in up to three passes: delete, update and
 * insert. Items are paired by a match function. The Try wrappers run a window action, skipping
 * null and ignoring any exception. The other helpers get an element's 2D transform, load XAML from
 * a string, read the modal flag, disable a window's owner while it is open, merge joined ink
 * strokes and convert WPF strokes to WinRT ink strokes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Artefact.Animation;
using System.Reflection;
using System.IO;
using System.Text;
using System.Runtime.CompilerServices;
using System.Windows.Markup;

namespace DravoVo.Utils
{
	public static partial class ControlExtensions
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool UpdateWithRange<T>(this System.Collections.ObjectModel.ObservableCollection<T> baseCollection, IEnumerable<T> collection, Func<T, T, bool> findFunction = null, UpdateRangeMode mode = UpdateRangeMode.All) {
			// True once any pass changes the collection; this is the return value.
			bool res = false;
			// A null source clears the collection and reports a change only if it held items.
			if (collection == null) {
				res = baseCollection.Count > 0;
				baseCollection.Clear();
				return res;
			}
			// Without a match function, items are paired by default equality.
			if (findFunction == null) findFunction = (a, b) => EqualityComparer<T>.Default.Equals(a, b);

			// Iterating backwards keeps indices not yet visited valid after a removal.
			if ((mode & UpdateRangeMode.Delete) != 0)
				for (int i = baseCollection.Count - 1; i >= 0; i--) {
					var currentItem = baseCollection[i];
					if (!collection.Where(u => findFunction(currentItem, u)).Any())
						if (baseCollection.Remove(currentItem))
							res = true;
				}
			if ((mode & UpdateRangeMode.Update) != 0)
				for (int i = 0; i < baseCollection.Count; i++) {
					var currentItem = baseCollection[i];
					// Each kept item takes its properties from the first matching source item.
					var toItem = collection.Where(u => findFunction(currentItem, u)).FirstOrDefault();
					if (toItem != null)
						if (currentItem.CopyPropertiesFrom(toItem))
							res = true;
				}
			// Source items with no match are appended at the end. With base [1,2,3], source
			// [2,3,4] and mode All, 1 is removed and 4 is appended, giving [2,3,4] and true.
			if ((mode & UpdateRangeMode.Insert) != 0)
				for (int i = 0; i < collection.Count(); i++) {
					var newItem = collection.ElementAt(i);
					if (!baseCollection.Where(u => findFunction(newItem, u)).Any()) {
						baseCollection.Add(newItem);
						res = true;
					}
				}
			return res;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void TryClose(this Window win) {
			// A null window and any exception from Close are both ignored; the sibling Try helpers
			// follow the same pattern.
			try {
				if (win != null)
					win.Close();
			} catch { }
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void TryShow(this Window win) {
			try {
				if (win != null)
					win.Show();
			} catch { }
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void TryHide(this Window win) {

			try {
				if (win != null)
					win.Hide();
			} catch { }

		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void TryFocus(this FrameworkElement win) {
			try {
				if (win == null)
					return;
				win.Focus();
			} catch { }
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void TryActivate(this Window win) {
			try {
				if (win != null)
					win.Activate();
			} catch { }
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool IsDesignTools(this Window sWin) {
			// Windows hosted by the designer are detected only by their runtime type name.
			return sWin.GetType().FullName.Contains("Microsoft.VisualStudio.DesignTools");
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static Transformation2D GetTransformation2D(this FrameworkElement element, FrameworkElement relativeTo = null) {
			// Returns null for a null or disposed element, or when no reference element can be
			// found.
			if (element == null)
				return null;
			if (element.IsDisposed())
				return null;
			if (relativeTo == null)
				relativeTo = Window.GetWindow(element);
			if (relativeTo != null)
				return ((Transform)element.TransformToVisual(relativeTo)).Value.Decompose2D();
			return null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static T LoadXaml<T>(string content) {
			// The text is encoded as UTF-8; the cast to T throws if the loaded root is of another
			// type.
			using (var sr = new MemoryStream(Encoding.UTF8.GetBytes(content))) {
				sr.Position = 0;
				return (T)(object)System.Windows.Markup.XamlReader.Load(sr);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool IsModal(this Window window) {
			// Reads WPF's non-public dialog flag by reflection; if the field is missing, the null
			// value falls back to false.
			FieldInfo showingAsDialog = typeof(Window).GetField("_showingAsDialog", BindingFlags.Instance | BindingFlags.NonPublic);
			return Converter.ToBoolean(showingAsDialog?.GetValue(window), false);
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void DisableOwer(this Window window) {
			if (window == null) return;
			Action setAction = null;
			setAction = () => {
				var owner = window.Owner;
				if (owner == null) return;
				owner.IsEnabled = false;
				// Only the owner seen at the time setAction runs is re-enabled on close.
				window.Closed += (s, e) => owner.IsEnabled = true;
			};
			// Owner is disabled on Loaded when the window is not yet visible, otherwise
			// immediately; it is enabled again when the window closes.
			if (!window.IsVisible) {
				window.Loaded += (s, e) => setAction?.Invoke();
				return;
			}
			setAction?.Invoke();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static System.Windows.Ink.StrokeCollection Normalize(this System.Windows.Ink.StrokeCollection collections) {
			var result = new System.Windows.Ink.StrokeCollection();
			Stroke lastStroke = null;
			// Merges each stroke into the last kept stroke when it starts exactly where that
			// stroke ends and has the same colour, width, height and highlighter flag. For
			// example, if A ends at (5,5) and B starts at (5,5) with equal attributes, B's points
			// are appended to A and B is left out of the result.
			foreach (var stroke in collections) {
				if (stroke == null) continue;
				int? count = stroke.StylusPoints?.Count;
				// Null strokes and strokes without points are dropped.
				if (!(count > 0)) continue;

				if (
					(lastStroke != null) &&
					(lastStroke.StylusPoints.Last().X == stroke.StylusPoints.First().X) &&
					(lastStroke.StylusPoints.Last().Y == stroke.StylusPoints.First().Y) &&
					(lastStroke.DrawingAttributes.Color == stroke.DrawingAttributes.Color) &&
					(lastStroke.DrawingAttributes.Height == stroke.DrawingAttributes.Height) &&
					(lastStroke.DrawingAttributes.Width == stroke.DrawingAttributes.Width) &&
					(stroke.DrawingAttributes.IsHighlighter == lastStroke.DrawingAttributes.IsHighlighter))
					stroke.StylusPoints.ForEach(u => lastStroke.StylusPoints.Add(u));
				else {
					result.Add(stroke);
					lastStroke = stroke;
				}
			}
			return result;
		}

		//Note: конвертирование заметок в UI формат
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static List<Windows.UI.Input.Inking.InkStroke> ToUIStrokes(this StrokeCollection strokes) {
			List<Windows.UI.Input.Inking.InkStroke> resultStrokes = new List<Windows.UI.Input.Inking.InkStroke>();
			Windows.UI.Input.Inking.InkStrokeBuilder builder = new Windows.UI.Input.Inking.InkStrokeBuilder();
			foreach (var s in strokes) {
				// Only X and Y are carried over, so stylus pressure is not kept.
				List<Windows.Foundation.Point> points = s.StylusPoints.Select(u => new Windows.Foundation.Point(u.X, u.Y)).ToList();

				Windows.UI.Input.Inking.InkStroke stroke = builder.CreateStroke(points);
				Windows.UI.Input.Inking.InkDrawingAttributes attributes = stroke.DrawingAttributes;
				// WPF Width and Height become the WinRT pen size, and strokes are set to fit to a
				// curve.
				attributes.Size = new Windows.Foundation.Size(s.DrawingAttributes.Width, s.DrawingAttributes.Height);
				attributes.FitToCurve = true;
				// The colour is copied one channel at a time between the two colour types.
				attributes.Color = new Windows.UI.Color() { A = s.DrawingAttributes.Color.A, B = s.DrawingAttributes.Color.B, G = s.DrawingAttributes.Color.G, R = s.DrawingAttributes.Color.R };
				stroke.DrawingAttributes = attributes;
				resultStrokes.Add(stroke);
			}
			return resultStrokes;
		}
	}
}
