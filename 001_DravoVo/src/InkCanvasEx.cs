/*
 * Hosts an InkPresenter and turns a stream of StrokeData records, each keyed by a UID, into ink
 * strokes or point erasure, so several touches can draw or erase at once. Each UID keeps its own
 * BezierStroke or IncrementalStrokeHitTester from its first Down or Move record until its Up
 * record. Every added stroke and every erase hit registers two closures in the current
 * DrawingAction: one replays the change and one reverts it. Undo and Redo run these closures and
 * move the step between two lists. History is recorded only while UndoLevels is positive, and it
 * resets when a different Strokes collection is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Ink;
using	DravoVo.Utils;

namespace DravoVo
{
	/// <summary>
	///     InkCanvas with Undo Redo function.
	/// </summary>
	public class InkCanvasEx : ContentControl
	{
		public static readonly DependencyProperty StrokesProperty;
		public static readonly DependencyProperty DefaultDrawingAttributesProperty;
		public static readonly DependencyProperty EditingModeProperty;
		public static readonly DependencyProperty UndoLevelsProperty;

		/// <summary>
		///     Holds incomplete stroke sets from touch devices.
		/// </summary>
		private readonly Dictionary<string, BezierStroke> multiTouchPoints;

		/// <summary>
		/// Erasers in progress, keyed by touch UID; the Up record unsubscribes OnStrokeHit and ends
		/// hit testing.
		/// </summary>
		private readonly Dictionary<string, IncrementalStrokeHitTester> multiTouchErasers;

		/// <summary>
		///     List to keep DrawingAction for Undo and Redo.
		/// </summary>

		private readonly List<DrawingAction> undoActions;
		/// <summary>
		/// Undone steps with their closure lists swapped, so Redo replays a step by running its
		/// InverseActions; cleared when a new step is opened.
		/// </summary>
		private readonly List<DrawingAction> redoActions;

		/// <summary>
		///     Represents the InkPresenter instance encapsulated in InkCanvasEx.
		/// </summary>
		private InkPresenter inkPresenter;

		/// <summary>
		/// A touch that begins within this gap after the last ink change joins the current undo
		/// step instead of opening a new one.
		/// </summary>
		readonly TimeSpan MinActionTime = TimeSpan.FromSeconds(0.3);
		/// <summary>
		/// Time of the last added stroke or erase hit; set to MinValue when a step is opened.
		/// </summary>
		DateTime lastAddedTime = DateTime.MinValue;

		/// <summary>
		/// Step that receives new closures; it is null while history is off, and again after Undo,
		/// Redo or a Strokes swap, and changes made then are drawn but not recorded.
		/// </summary>
		private DrawingAction currentAction;

		public InkCanvasEx()
		{
			multiTouchPoints = new Dictionary<string, BezierStroke>();
			multiTouchErasers = new Dictionary<string, IncrementalStrokeHitTester>();
			undoActions = new List<DrawingAction>();
			redoActions = new List<DrawingAction>();

			// Keeps ink drawn outside the control's bounds from being rendered.
			ClipToBounds = true;

			inkPresenter = new InkPresenter();
			// Shares the dependency property's collection with the presenter, so the presenter
			// shows what Strokes holds.
			inkPresenter.Strokes = Strokes;
			DefaultDrawingAttributes = new DrawingAttributes();
			// The presenter becomes the control's content, which is what gets rendered.
			AddChild(inkPresenter);
		}

		/// <summary>
		///     A canvas of the given size.
		/// </summary>
		public InkCanvasEx(Size size) : this()
		{
			Width = size.Width;
			Height = size.Height;
		}

		#region Strokes property control

		/// <summary>
		///     Gets or sets the StrokeCollection of this element.
		///     Strokes propery is based on the StrokesProperty DependencyPropery class member.
		/// </summary>
		public StrokeCollection Strokes
		{
			get { return GetValue(StrokesProperty) as StrokeCollection; }
			set { SetValue(StrokesProperty, value); }
		}

		/// <summary>
		///     Handles StrokesProperty changed event to update inkPresenter.Strokes.
		/// </summary>
		private static void OnStrokesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var canvas = (InkCanvasEx)d;
			var newStrokes = (StrokeCollection)e.NewValue;

			// Setting the same collection again keeps the history; only a different instance
			// replaces the presenter's strokes.
			if (Equals(newStrokes, canvas.inkPresenter.Strokes))
				return;

			canvas.inkPresenter.Strokes = newStrokes;
			// The steps belong to the strokes they were drawn on (another page's): the history starts anew.
			canvas.currentAction = null;
			canvas.undoActions.Clear();
			canvas.redoActions.Clear();
		}

		/// <summary>
		///     Creates the default StrokeCollection which has valid properites.
		/// </summary>
		/// <returns>An instance of StrokeCollection which all of chacteristics are valid.</returns>
		private static object CreateStrokeCollectionDefault()
		{
			// Looks for the already loaded PresentationFramework assembly to reach an internal
			// type by name.
			var mscorlibAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == "PresentationFramework");

			var strokeCollectionDefaultValueFactoryType = mscorlibAssembly?.GetType("MS.Internal.Ink.StrokeCollectionDefaultValueFactory");
			// The true argument lets Activator use a non-public constructor; if the assembly or
			// the type is not found, the type is null and Activator throws inside the static
			// constructor.
			return Activator.CreateInstance(strokeCollectionDefaultValueFactoryType, true);
		}

		#endregion

		public DrawingAttributes DefaultDrawingAttributes
		{
			get { return GetValue(DefaultDrawingAttributesProperty) as DrawingAttributes; }
			set { SetValue(DefaultDrawingAttributesProperty, value); }
		}

		/// <summary>
		///     Gets or sets the editing mode of the ink canvas.
		///     EditingModeProperty is based on the EditingModeProperty DependencyPropery class
		///     member.
		/// </summary>
		public InkCanvasEditingMode EditingMode
		{
			get { return (InkCanvasEditingMode)GetValue(EditingModeProperty); }
			set { SetValue(EditingModeProperty, value); }
		}

		/// <summary>
		///     Determines the maximum number of undo operations that can be stacked.
		///     UndoLevels is based on the UndoLevelsProperty DependencyProperty class member.
		/// </summary>
		public int UndoLevels
		{
			get { return (int)GetValue(UndoLevelsProperty); }
			set { SetValue(UndoLevelsProperty, value); }
		}

		/// <summary>
		///     Handles UndoLevelsProperty changed event to trim or clear the undo and redo history.
		/// </summary>
		private static void OnUndoLevelsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var inkCanvas = (InkCanvasEx)d;
			var historyLength = (int)e.NewValue;
			// Index 0 holds the oldest step. For example, lowering the limit to 2 with 4 undo
			// steps removes the two oldest and keeps the newest two.
			if (historyLength > 0)
			{
				while (inkCanvas.undoActions.Count > historyLength)
					inkCanvas.undoActions.RemoveAt(0);
				while (inkCanvas.redoActions.Count > historyLength)
					inkCanvas.redoActions.RemoveAt(0);
			}
			else
			{
				// Zero or a negative value turns recording off: StartNewAction keeps currentAction
				// null from then on.
				inkCanvas.currentAction = null;
				inkCanvas.undoActions?.Clear();
				inkCanvas.redoActions?.Clear();
			}
		}

		public void DrawData(StrokeData data)
		{
			try
			{
				// Each record is passed the current RenderSize before its point is used.
				data.Resize(RenderSize);
				if (data.Mode == StrokeMode.Erase)
				{
					if (data.State == StrokeState.Move || data.State == StrokeState.Down)
					{
						// A UID that is already erasing feeds its point to its own hit tester; a
						// new UID may open an undo step first.
						if (multiTouchErasers.TryGetValue(data.UID, out var eraser))
							eraser.AddPoint(data.Point);
						else
						{
							CheckForStartNewAction();
							// The hit tester works on the collection the presenter holds now,
							// using an ellipse the size of the record's pen.
							eraser = inkPresenter.Strokes.GetIncrementalStrokeHitTester(new EllipseStylusShape(data.DrawingAttributes.Width, data.DrawingAttributes.Height));
							eraser.StrokeHit += OnStrokeHit;
							multiTouchErasers.AddOrUpdate(data.UID, eraser, null);
							eraser.AddPoint(data.Point);
						}
					}
					else if (data.State == StrokeState.Up)
					{
						if (multiTouchErasers.TryRemove(data.UID, out var eraser))
						{
							eraser.StrokeHit -= OnStrokeHit;
							eraser.EndHitTesting();
						}
					}
				}
				else if (data.Mode == StrokeMode.Draw)
				{
					StylusPoint stylusPoint;
					if (data.State == StrokeState.Move || data.State == StrokeState.Down)
					{
						// The first record for a UID opens an undo step if needed and starts a new
						// Bezier builder for that touch.
						if (!multiTouchPoints.TryGetValue(data.UID, out var g))
						{
							CheckForStartNewAction();
							g = new BezierStroke();
							multiTouchPoints.AddOrUpdate(data.UID, g, null);
						}

						stylusPoint = new StylusPoint(data.Point.X, data.Point.Y, data.PressureFactor);
						g.AddItem(stylusPoint);
						// The points from GetBezierPointCollection become one separate Stroke, so
						// a single touch can add many strokes, each with its own undo closures.
						var newCollection = g.GetBezierPointCollection();
						DrawPointsToInkPresenter(newCollection, data.DrawingAttributes);
					}
					else if (data.State == StrokeState.Up)
					{
						if (multiTouchPoints.TryRemove(data.UID, out var v))
						{
							// On Up, the remaining points from GetLastBezierPointCollection are
							// drawn before the UID's builder is dropped.
							var lastCollection = v.GetLastBezierPointCollection();
							DrawPointsToInkPresenter(new StylusPointCollection { lastCollection }, data.DrawingAttributes);
						}
					}
				}
			}
			catch
			{
				// ignored
			}
		}

		/// <summary>
		/// True while the UID has a drawing or erasing touch in progress.
		/// </summary>
		public bool HasDataPoint(string uid)
		{
			return multiTouchPoints.ContainsKey(uid) || multiTouchErasers.ContainsKey(uid);
		}

		private void CheckForStartNewAction()
		{
			// A step opens only when no touch is in progress and at least MinActionTime has passed
			// since the last change. For example, a stroke that ends at 1.0 s followed by a new
			// touch at 1.2 s stays in the same step, while a new touch at 1.5 s opens a new step
			// and clears the redo list.
			if ((multiTouchPoints?.Count ?? 0) <= 0 && (multiTouchErasers?.Count ?? 0) <= 0 && DateTime.Now - lastAddedTime >= MinActionTime)
			{
				redoActions?.Clear();
				StartNewAction();
			}
		}

		private void StartNewAction()
		{
			if (UndoLevels > 0)
			{
				// An empty current step is reused, so no empty undo entry is pushed; when
				// currentAction is null the lifted comparison is false and a step is created.
				if (currentAction?.Actions?.Count <= 0)
					return;

				lastAddedTime = DateTime.MinValue;
				currentAction = new DrawingAction();
				undoActions.Add(currentAction);
				// Drops the oldest steps to stay within UndoLevels.
				while (undoActions.Count > UndoLevels)
					undoActions.RemoveAt(0);
			}
			else
				currentAction = null;
		}

		/// <summary>
		///     Draw points to this inkPresenter and register Undo action.
		/// </summary>
		/// <param name="points">The StylusPointCollection to add.</param>
		/// <param name="drawingAttributes">Drawing characteristics override the default.</param>
		private void DrawPointsToInkPresenter(StylusPointCollection points, DrawingAttributes drawingAttributes)
		{
			if (points == null)
				return;

			lastAddedTime = DateTime.Now;
			var newStroke = new Stroke(points, drawingAttributes);
			// The stroke is shown at once, whether or not it is recorded.
			inkPresenter.Strokes.Add(newStroke);

			void Add() => inkPresenter.Strokes.Add(newStroke);
			void Remove() => inkPresenter.Strokes.Remove(newStroke);

			// The closures capture this Stroke instance, so redo adds back the same object that
			// later erase steps refer to.
			currentAction?.Actions?.Add(() => {
				Add();
				return new AddingDrawingAction()
				{
					ActionType = DrawingActionType.Adding,
					Strokes = new List<SimpleStrokeCollection> { newStroke }
				};
			});

			currentAction?.InverseActions?.Add(() => {
				Remove();
				return new AddingDrawingAction()
				{
					ActionType = DrawingActionType.Deleting,
					Strokes = new List<SimpleStrokeCollection> { newStroke }
				};
			});
		}

		#region Ink Erase

		private void OnStrokeHit(object sender, StrokeHitEventArgs e)
		{
			try
			{
				// The hit stroke is wrapped in a collection because Replace and Remove take
				// collections.
				var strokesToReplace = new StrokeCollection();
				strokesToReplace.Add(e.HitStroke);

				// These are the pieces of the stroke that lie outside the eraser's path.
				var eraseResults = e.GetPointEraseResults();
				
				if (eraseResults.Count > 0)
				{
					// A partly erased stroke is swapped for its remaining pieces; revert swaps
					// them back, and both closures reuse the same instances.
					inkPresenter.Strokes.Replace(strokesToReplace, eraseResults);

					void Replace() => inkPresenter.Strokes.Replace(strokesToReplace, eraseResults);

					currentAction?.Actions?.Add(() => {
						Replace();
						return new AddingDrawingAction()
						{
							ActionType = DrawingActionType.Replacement,
							Strokes = new List<SimpleStrokeCollection> { strokesToReplace, eraseResults }
						};
					});

					currentAction?.InverseActions?.Add(() => {
						inkPresenter.Strokes.Replace(eraseResults, strokesToReplace);
						return new AddingDrawingAction()
						{
							ActionType = DrawingActionType.Replacement,
							Strokes = new List<SimpleStrokeCollection> { eraseResults, strokesToReplace }
						};
					});
				}
				else
				{
					// With no pieces left, the whole stroke is removed; revert adds it back.
					inkPresenter.Strokes.Remove(strokesToReplace);

					void Remove() => inkPresenter.Strokes.Remove(strokesToReplace);

					currentAction?.Actions?.Add(() => {
						Remove();
						return new AddingDrawingAction()
						{
							ActionType = DrawingActionType.Deleting,
							Strokes = new List<SimpleStrokeCollection> { strokesToReplace }
						};
					});

					currentAction?.InverseActions?.Add(() => {
						inkPresenter.Strokes.Add(strokesToReplace);
						return new AddingDrawingAction()
						{
							ActionType = DrawingActionType.Adding,
							Strokes = new List<SimpleStrokeCollection> { strokesToReplace }
						};
					});
				}
				// Erasing also updates the time, so erasing soon after other ink joins the same
				// step.
				lastAddedTime = DateTime.Now;
			}
			catch
			{
				// ignored
			}
		}
		#endregion

		public void CancelPendingDrawing(string filter = null)
		{
			// Keys are copied with ToList before removal because a dictionary cannot change while
			// its keys are being enumerated. A null or empty filter matches every UID; any other
			// filter matches UIDs that start with it.
			var keysToRemove = string.IsNullOrEmpty(filter) ? multiTouchPoints.Keys.ToList() : multiTouchPoints.Keys.Where(k => k.StartsWith(filter)).ToList();
			keysToRemove.ForEach(k => multiTouchPoints.TryRemove(k, out var _));

			var erasegKeysToRemove = string.IsNullOrEmpty(filter) ? multiTouchErasers.Keys.ToList() : multiTouchErasers.Keys.Where(k => k.StartsWith(filter)).ToList();
			erasegKeysToRemove.ForEach(k => multiTouchErasers.TryRemove(k, out var _));
		}

		/// <summary>
		/// Undo.
		/// </summary>
		public List<AddingDrawingAction> Undo()
		{
			if (undoActions?.Count > 0)
			{
				// Touches in progress are dropped, so their next records start fresh entries
				// instead of adding to strokes that are being undone.
				CancelPendingDrawing();
				// The next stroke opens a new step; the last step stays the one undone or redone.
				currentAction = null;
				var action = undoActions?.Last();
				undoActions.Remove(action);
				// The redo entry stores the lists swapped, so running its InverseActions replays
				// the original changes.
				redoActions.Add(new DrawingAction
				{
					Actions = action.InverseActions,
					InverseActions = action.Actions
				});
				var result = new List<AddingDrawingAction>();
				// Reverts run newest first. For example, a step that added stroke A and then
				// erased it reverts the erase first and removes A last.
				for (int i = action.InverseActions.Count - 1; i >= 0; i--)
				{
					try
					{
						// Each closure returns a description of the change it made; a step that
						// throws is skipped and left out of the result.
						result.Add(action.InverseActions[i]());
					}
					catch
					{
						// ignored
					}
				}
				return result;
			}

			return null;
		}

		/// <summary>
		/// Redo.
		/// </summary>
		public List<AddingDrawingAction> Redo()
		{
			if (redoActions?.Count > 0)
			{
				CancelPendingDrawing();
				currentAction = null;
				var action = redoActions?.Last();
				redoActions.Remove(action);
				// Swapping the lists again restores the step's original orientation on the undo
				// list.
				undoActions.Add(new DrawingAction
				{
					Actions = action.InverseActions,
					InverseActions = action.Actions
				});
				var result = new List<AddingDrawingAction>();
				// The original changes replay in the order they were made.
				action.InverseActions.ForEach(a => {
					try
					{
						result.Add(a());
					}
					catch
					{
						// ignored
					}
				});

				return result;
			}
			return null;
		}

		static InkCanvasEx()
		{
			// Strokes reuses InkPresenter's Strokes property, with a default built by the internal
			// factory, and OnStrokesChanged runs whenever a new value is set.
			StrokesProperty = InkPresenter.StrokesProperty.AddOwner(typeof(InkCanvasEx), new FrameworkPropertyMetadata(CreateStrokeCollectionDefault(), OnStrokesChanged));

			// The validation callback rejects null drawing attributes.
			DefaultDrawingAttributesProperty = DependencyProperty.Register("DefaultDrawingAttributes", typeof(DrawingAttributes), typeof(InkCanvasEx), new FrameworkPropertyMetadata(new DrawingAttributes()), x => x != null);

			EditingModeProperty = DependencyProperty.Register("EditingMode", typeof(InkCanvasEditingMode), typeof(InkCanvasEx), new FrameworkPropertyMetadata(InkCanvasEditingMode.Ink));

			// The default of 0 leaves history off until UndoLevels is set to a positive value.
			UndoLevelsProperty = DependencyProperty.Register("UndoLevels", typeof(int), typeof(InkCanvasEx), new FrameworkPropertyMetadata(0, OnUndoLevelsChanged));
		}

		/// <summary>
		/// One undo step: Actions replay its changes in order, and InverseActions revert them when
		/// run in reverse order.
		/// </summary>
		private class DrawingAction
		{
			private List<Func<AddingDrawingAction>> actions;
			private List<Func<AddingDrawingAction>> inverseActions;

			public List<Func<AddingDrawingAction>> Actions { get => actions; set => actions = value; }
			public List<Func<AddingDrawingAction>> InverseActions { get => inverseActions; set => inverseActions = value; }
			public DrawingAction()
			{
				actions = new List<Func<AddingDrawingAction>>();
				inverseActions = new List<Func<AddingDrawingAction>>();
			}
		}
	}
}
