using Artefact.Animation;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DravoVo.Utils
{
	/// <summary>
	/// Utilitario para manejo de elementos graficos manipulables.
	/// </summary>
	public class ManipulationUtils
	{
		#region Properties

		/// <summary>
		/// Llave de prototipo de propiedad para informar si el elemento se le esta realizando manipulación.
		/// </summary>
		public static readonly DependencyPropertyKey IsInManipulationPropertyKey = DependencyProperty.RegisterAttachedReadOnly("IsInManipulation", typeof(bool), typeof(ManipulationUtils), new PropertyMetadata(false));
		/// <summary>
		/// Propiedad de informar si el elemento se le esta realizando manipulación.
		/// </summary>
		public static readonly DependencyProperty IsInManipulationProperty = IsInManipulationPropertyKey.DependencyProperty;
		/// <summary>
		/// Propiedad para setear o consultar los datos de matrix del elemento.
		/// </summary>
		public static readonly DependencyProperty ManipulationDataProperty = DependencyProperty.RegisterAttached("ManipulationData", typeof(Transformation2D), typeof(ManipulationUtils), new PropertyMetadata(ChangeManipulationData));
		/// <summary>
		/// Propiedad para setear o consultar las opciones de manipulación del elemento.
		/// </summary>
		public static readonly DependencyProperty ManipulationOptionsProperty = DependencyProperty.RegisterAttached("ManipulationOptions", typeof(ManipulationOptions), typeof(ManipulationUtils), new PropertyMetadata(default(ManipulationOptions), ChangeManipulationOptions));

		#endregion

		#region IsInManipulation

		/// <summary>
		/// Obtiene si el elemento se le esta realizando manipulación.
		/// </summary>
		/// <returns></returns>
		public static bool GetIsInManipulation(UIElement element)
		{
			return (bool)element.GetValue(IsInManipulationProperty);
		}

		#endregion

		#region ManipulationData

		/// <summary>
		/// Obtiene los datos de manipulación.
		/// </summary>
		/// <returns></returns>
		public static Transformation2D GetManipulationData(UIElement element)
		{
			return (Transformation2D)element.GetValue(ManipulationDataProperty);
		}

		/// <summary>
		/// Asigna los datos de manipulación.
		/// </summary>
		public static void SetManipulationData(UIElement element, Transformation2D value)
		{
			element.SetValue(ManipulationDataProperty, value);
		}

		/// <summary>
		/// Evento de co cambio de datos de maniplación.
		/// </summary>
		/// <param name="obj">Objecto de encapsulación de evento.</param>
		/// <param name="e">Argumento de evento.</param>
		private static void ChangeManipulationData(DependencyObject obj, DependencyPropertyChangedEventArgs e)
		{
			if (Equals(e.OldValue, e.NewValue)) return;

			ChangeManipulationData((FrameworkElement)obj, (Transformation2D)e.NewValue);
		}

		/// <summary>
		/// Actualiza la matrix de transformación a la nueva.
		/// </summary>
		private static void ChangeManipulationData(FrameworkElement element, Transformation2D data)
		{
			if (element == null) return;
			if (data == null) return;

			// Values written by an ongoing gesture or by ApplyManipulationData must not restart an
			// ease on the same transform, so the element is moved only when no manipulation is
			// running.
			if (GetIsInManipulation(element)) return;
			if (Manipulation.IsManipulationActive(element)) return;

			// A frozen or non-matrix RenderTransform can't be animated or assigned through
			// MatrixTransform.Matrix, so it is replaced first.
			NormalizeMatrixTransform(element);

			Matrix matrix = data.ToMatrix();
			// An unloaded element has nothing to animate, so the matrix is set directly.
			if (element.IsLoaded)
				ArtefactAnimator.AddEase(element.RenderTransform, MatrixTransform.MatrixProperty, matrix, 0.2, AnimationTransitions.SineEaseOut, 0);
			else
				((MatrixTransform)element.RenderTransform).Matrix = matrix;
		}

		/// <summary>
		/// Aplica la información del <see cref="Transformation2D"/> al elemento.
		/// </summary>
		/// <param name="element">Elemento a aplicar la información.</param>
		/// <param name="data">Información de manipulación.</param>
		/// <param name="animationTime">Tiempo para animación.</param>
		/// <param name="onComplete">Acción cuando finalice la animación.</param>
		/// <param name="onStop">Acción cuando se detenga la animación.</param>
		public static void ApplyManipulationData(FrameworkElement element, Transformation2D data, double animationTime = 0, Action onComplete = null, Action onStop = null)
		{
			StopManipulation(element);
			NormalizeMatrixTransform(element);
			// Keeps ChangeManipulationData from reacting while the stored data is being written
			// here.
			element.SetValue(IsInManipulationPropertyKey, true);

			Matrix matrix = data.ToMatrix();
			
			void onStopOrComplete()
			{
				var panel = element.FindRecursiveParent<Panel>();
				// The stored data is read back from the element's final placement relative to its
				// panel, not copied from the requested data, so a cancelled ease stores where the
				// element actually stopped.
				element.SetValue(ManipulationDataProperty, element.GetTransformation2D(panel));
				element.SetValue(IsInManipulationPropertyKey, false);
			}

			if (element.IsLoaded && animationTime > 0)
				ArtefactAnimator.AddEase(element.RenderTransform, MatrixTransform.MatrixProperty, matrix, animationTime, AnimationTransitions.SineEaseOut, 0)
					.OnCompleteOrCancel(() => { onStopOrComplete(); onComplete?.Invoke(); }, () => { onStopOrComplete(); onStop?.Invoke(); });
			else
			{
				((MatrixTransform)element.RenderTransform).Matrix = matrix;

				onStopOrComplete();

				onComplete?.Invoke();
			}

		}

		/// <summary>
		/// Actualiza los datos de manipulación del elemento.
		/// </summary>
		public static void UpdateManipulationData(FrameworkElement element)
		{
			StopManipulation(element);
			NormalizeMatrixTransform(element);

			var panel = element.FindRecursiveParent<Panel>();
			var data = element.GetTransformation2D(panel);
			// Returns without raising a change when the stored data already matches the current
			// placement.
			if (object.Equals(data, GetManipulationData(element))) return;

			// The flag is raised around the set so the change callback does not animate toward the
			// value just read.
			element.SetValue(IsInManipulationPropertyKey, true);
			element.SetValue(ManipulationDataProperty, data);
			element.SetValue(IsInManipulationPropertyKey, false);
		}

		/// <summary>
		/// Normaliza si el transformado no es un <see cref="MatrixTransform"/> modificable.
		/// </summary>
		public static void NormalizeMatrixTransform(FrameworkElement element)
		{
			if (element == null) return;
			// Only a modifiable MatrixTransform is kept; anything else is replaced by a new
			// MatrixTransform with the same current value.
			if (element.RenderTransform is MatrixTransform matrixTransform && !matrixTransform.IsFrozen) return;

			element.RenderTransform = new MatrixTransform(element.RenderTransform.Value);
		}

		#endregion

		#region ManipulationOptions

		/// <summary>
		/// Obtiene las opciones de manipulación.
		/// </summary>
		public static ManipulationOptions GetManipulationOptions(UIElement element)
		{
			return (ManipulationOptions)element.GetValue(ManipulationOptionsProperty);
		}

		/// <summary>
		/// Asigna las opciones de manipulación.
		/// </summary>
		public static void SetManipulationOptions(UIElement element, ManipulationOptions value)
		{
			element.SetValue(ManipulationOptionsProperty, value);
		}

		/// <summary>
		/// Evento de cambio de opciones de manipulación.
		/// </summary>
		private static void ChangeManipulationOptions(DependencyObject obj, DependencyPropertyChangedEventArgs e)
		{
			ApplyManipulationOptions((FrameworkElement)obj, e.NewValue as ManipulationOptions);
		}

		/// <summary>
		/// Aplica las opciones del <see cref="ManipulationOptions"/> al elemento.
		/// </summary>
		public static void ApplyManipulationOptions(FrameworkElement element, ManipulationOptions options)
		{
			if (element == null) return;

			// Handlers from earlier options are removed before new ones are attached, so options
			// never stack.
			RemoveManipulations(element);

			ConcurrentDictionary<string, object> storage = ControlUtils.GetStorage(element);
			RoutedEventHandler registerEvents = null;
			RoutedEventHandler unregisterEvents = null;

			// Null options turn manipulation off and leave no handlers attached.
			if (options == null)
			{
				element.IsManipulationEnabled = false;
				return;
			}

			//Creación de nuevos eventos
			Matrix startMatrix = default;
			Point? lastOrigin = null;
			FrameworkElement elementContainer = null;
			double minZoomFactor = 0, maxZoomFactor = 0;
			bool outboundInertiaStarted = false;
			Transformation2D startD2D = null;
			DateTime startGesture = DateTime.MinValue;

			// Editing the options object reapplies everything, which removes and rebinds all
			// handlers.
			DependencyPropertyChangedEventHandler optionsChanged = (s, e) => ApplyManipulationOptions(element, (ManipulationOptions)s);

			MouseWheelEventHandler mouseWheel = (s, e) =>
			{

			};

			EventHandler<ManipulationStartingEventArgs> manipulationStarting = (s, e) =>
			{
				// A zero or empty size would make the zoom factors below divide by zero, so the
				// manipulation is cancelled.
				if (new Size(element.ActualWidth, element.ActualHeight).IsNullOrEmpty())
				{
					e.Cancel();
				}
				else
				{
					// Running eases are stopped first so they don't overwrite the matrix the
					// gesture starts from.
					ArtefactAnimator.StopEase(element.RenderTransform, MatrixTransform.MatrixProperty);
					ArtefactAnimator.StopEase(element, "width", "height");

					e.IsSingleTouchEnabled = true;
					e.Mode = ManipulationModes.All;
					e.ManipulationContainer = elementContainer;

					// Tomamos la transformación actual como referencia
					startMatrix = element.RenderTransform.Value;
					startD2D = startMatrix.Decompose2D();

					//Tomar la fecha de inicio del gesto.
					startGesture = DateTime.Now;

					outboundInertiaStarted = false;

					//Calcular los factores de zoom
					minZoomFactor = options.MinZoomSize.IsNullOrEmpty() ? 1.0D :
						Math.Min(options.MinZoomSize.Width / element.ActualWidth, options.MinZoomSize.Height / element.ActualHeight);
					maxZoomFactor = options.MaxZoomSize.IsNullOrEmpty() ? 1.0D :
						Math.Min(options.MaxZoomSize.Width / element.ActualWidth, options.MaxZoomSize.Height / element.ActualHeight);
				}

				e.Handled = options.ManipulationHandledMode == ManipulationHandledMode.Always;
			};

			EventHandler<ManipulationStartedEventArgs> manipulationStarted = (s, e) =>
			{
				lastOrigin = null;
				element.SetValue(IsInManipulationPropertyKey, true);
				// Sets the manipulation flag before deltas arrive, so ManipulationData changes
				// raised during the gesture don't start the ease in ChangeManipulationData.
				element.SwapToFront();

				e.Handled = options.ManipulationHandledMode == ManipulationHandledMode.Always;
			};

			EventHandler<ManipulationDeltaEventArgs> manipulationDelta = (s, e) =>
			{
				bool handledEventArg = false;

				// startMatrix has already absorbed earlier deltas, so previousD2D is the state
				// before this delta and the zoom clamp applies to the accumulated scale, not just
				// this step.
				Transformation2D previousD2D = startMatrix.Decompose2D();
				Point actual = ((FrameworkElement)e.ManipulationContainer).TransformToVisual(elementContainer).Transform(e.ManipulationOrigin);

				double scaleFactor;
				// The clamp uses ScaleX only and applies the same factor to both axes. Example:
				// previous scale 1.8, delta 1.2, max 2.0 gives 2.16 > 2.0, so the factor becomes
				// 2.0 / 1.8 ≈ 1.11.
				if (previousD2D.ScaleX * e.DeltaManipulation.Scale.X < minZoomFactor)
					scaleFactor = minZoomFactor / previousD2D.ScaleX;
				else if (previousD2D.ScaleX * e.DeltaManipulation.Scale.X > maxZoomFactor)
					scaleFactor = maxZoomFactor / previousD2D.ScaleX;
				else
					scaleFactor = e.DeltaManipulation.Scale.X;

				if ((options.ManipulationModes & ManipulationModes.Scale) == ManipulationModes.Scale)
					startMatrix.ScaleAt(scaleFactor, scaleFactor, actual.X, actual.Y);

				if ((options.ManipulationModes & ManipulationModes.TranslateX) == ManipulationModes.TranslateX)
					startMatrix.Translate(e.DeltaManipulation.Translation.X, 0);

				if ((options.ManipulationModes & ManipulationModes.TranslateY) == ManipulationModes.TranslateY)
					startMatrix.Translate(0, e.DeltaManipulation.Translation.Y);

				if ((options.ManipulationModes & ManipulationModes.Rotate) == ManipulationModes.Rotate)
					startMatrix.RotateAt(e.DeltaManipulation.Rotation, actual.X, actual.Y);

				// Single touch rotation turns the element by the angle the finger sweeps around
				// the element's center between two deltas; lastOrigin holds the previous finger
				// point and is reset whenever this mode is not in effect.
				if (options.SingleTouchRotation && e.Manipulators.Count() == 1 && (options.ManipulationModes & ManipulationModes.Rotate) == ManipulationModes.Rotate)
				{
					if (lastOrigin.HasValue)
					{
						Rect rect = element.GetBounds(elementContainer);
						Point center = rect.Center();
						double lastA = Math.Atan2(lastOrigin.Value.Y - center.Y, lastOrigin.Value.X - center.X);
						double actualA = Math.Atan2(actual.Y - center.Y, actual.X - center.X);
						double angle = 180.0 * ((actualA - lastA) / Math.PI);

						// Atan2 differences can reach almost ±360 degrees when the finger crosses
						// the negative X axis; wrapping into [-180, 180] prevents a jump of nearly
						// a full turn.
						while (angle > 180)
							angle -= 360;
						while (angle < -180)
							angle += 360;

						double distance = center.GetDistance(lastOrigin.Value);
						// Within 10 units of the center the angle is numerically unstable, so no
						// rotation is applied there.
						if (distance < 10)
							angle = 0;
						else
						{
							// The angle is weighted by the squared distance relative to half the
							// diagonal. Example: half diagonal 100, distance 50 gives a factor
							// 0.25, so 8 degrees becomes 2; the result is then capped at ±6
							// degrees per delta.
							double maxDistance = 0.5 * rect.TopLeft.GetDistance(rect.BottomRight);
							angle *= (distance * distance) / (maxDistance * maxDistance);
							angle = angle.AbsoluteLimit(6);
						}

						startMatrix.RotateAt(angle, actual.X, actual.Y);
					}

					lastOrigin = actual;
				}
				else
				{
					lastOrigin = null;
				}

				// Only a delta that changes the decomposed transform counts as handled, so
				// OnChange mode lets unchanged deltas keep routing.
				handledEventArg = !object.Equals(startMatrix.Decompose2D(), previousD2D);

				if (handledEventArg)
				{
					System.Windows.Size actualSize = new System.Windows.Size(element.ActualWidth, element.ActualHeight);
					DateTime now = DateTime.Now;

					// An inertial delta within 150 ms of the gesture start is taken as an
					// accidental flick: the element snaps back to the transform captured at
					// ManipulationStarting and the manipulation ends.
					if (e.IsInertial && (now - startGesture).TotalMilliseconds < 150)
					{
						startMatrix = startD2D.ToMatrix();
						((MatrixTransform)element.RenderTransform).Matrix = startMatrix;
						e.Complete();
					}
					else if (e.IsInertial && !options.LimitInertiaInBounding)
					{
						// With inertia not limited to the bounds, inertia is restarted only if the
						// element is outside and inertia did not already begin outside;
						// outboundInertiaStarted is set in ManipulationInertiaStarting.
						if (!outboundInertiaStarted && ManipulationUtils.IsElementOutsideBounding(element, elementContainer, options))
							e.StartInertia();
					}
					else if (options.LimitDragInBounding || (e.IsInertial && options.LimitInertiaInBounding))
					{
						if (options.BoundingMode == BoundingMode.FullyInside)
							ManipulationUtils.InternalBringsMatrixInsideManipulationBoundary(ref startMatrix, elementContainer, options, actualSize);
						else if (options.BoundingMode == BoundingMode.PartiallyInside)
							ManipulationUtils.InternalBringsMatrixInManipulationBoundary(ref startMatrix, elementContainer, options, actualSize);
					}

					if (options.AnimationTime != 0)
						ArtefactAnimator.AddEase(element.RenderTransform, MatrixTransform.MatrixProperty, startMatrix, options.AnimationTime, AnimationTransitions.SineEaseOut, 0);
					else
						((MatrixTransform)element.RenderTransform).Matrix = startMatrix;

					// While IsInManipulation is true, this set only stores the data and does not
					// animate the element back.
					ManipulationUtils.SetManipulationData(element, startMatrix.Decompose2D());
				}

				e.Handled = options.ManipulationHandledMode == ManipulationHandledMode.Always
					|| (options.ManipulationHandledMode == ManipulationHandledMode.OnChange && handledEventArg);
			};

			EventHandler<ManipulationInertiaStartingEventArgs> manipulationInertiaStarting = (s, e) =>
			{
				outboundInertiaStarted = ManipulationUtils.IsElementOutsideBounding(element, elementContainer, options);

				e.TranslationBehavior.InitialVelocity = e.InitialVelocities.LinearVelocity.LimitVector(options.MaxLinearVelocity);
				// Inertia that starts outside the bounds decelerates ten times faster, so the
				// element does not fly further away before being pulled back.
				e.TranslationBehavior.DesiredDeceleration = options.LinearDeceleration * (outboundInertiaStarted ? 10 : 1);

				e.RotationBehavior.InitialVelocity = e.InitialVelocities.AngularVelocity.AbsoluteLimit(options.MaxAngularVelocity);
				e.RotationBehavior.DesiredDeceleration = options.AngularDeceleration * (outboundInertiaStarted ? 10 : 1);

				e.Handled = options.ManipulationHandledMode == ManipulationHandledMode.Always;
			};

			EventHandler<ManipulationCompletedEventArgs> manipulationCompleted = (s, e) =>
			{
				element.SetValue(IsInManipulationPropertyKey, false);

				Action onComplete = OnComplete;

				// At the end the element is animated back into the bounds when outside, and
				// ManipulationData is stored only after that movement finishes.
				if (ManipulationUtils.IsElementOutsideBounding(element, elementContainer, options))
				{
					if (options.BoundingMode == BoundingMode.FullyInside)
						ManipulationUtils.BringsElementInsideManipulationBoundary(element, 1, 0, onComplete);
					else
						ManipulationUtils.BringsElementInManipulationBoundary(element, 1, onComplete);
				}
				else
				{
					onComplete();
				}
			};

			void OnComplete()
			{
				Transformation2D data = element.GetTransformation2D(elementContainer);
				SetManipulationData(element, data);
			}

			//Método para unir los eventos.
			registerEvents = (s, e) =>
			{
				element.IsManipulationEnabled = true;

				NormalizeMatrixTransform(element);

				StopManipulation(element);

				// The container is resolved at load time because the parent panel is not known
				// before the element is in the tree.
				elementContainer = element.FindRecursiveParent<Panel>();

				// Detached so reloading does not register the handlers a second time.
				element.Loaded -= registerEvents;

				element.ManipulationInertiaStarting += manipulationInertiaStarting;
			
				element.ManipulationStarted += manipulationStarted;

				element.ManipulationStarting += manipulationStarting;

				element.ManipulationDelta += manipulationDelta;

				element.ManipulationCompleted += manipulationCompleted;

				element.PreviewMouseWheel += mouseWheel;

				options.Changed += optionsChanged;

				unregisterEvents = (s2, e2) =>
				{
					StopManipulation(element);

					element.ManipulationInertiaStarting -= manipulationInertiaStarting;

					element.ManipulationStarted -= manipulationStarted;

					element.ManipulationStarting -= manipulationStarting;

					element.ManipulationDelta -= manipulationDelta;
					
					element.ManipulationCompleted -= manipulationCompleted;

					element.PreviewMouseWheel -= mouseWheel;

					element.Unloaded -= unregisterEvents;

					options.Changed -= optionsChanged;

					element.IsManipulationEnabled = false;

					// An unload (not an explicit removal) leaves the element ready to register
					// again when it is loaded back.
					if (e2 != null)
					{
						element.InsertRouteEventHandler("Loaded", registerEvents);
						RoutedEventHandler removePending = (s3, e3) => element.Loaded -= registerEvents;
						storage.AddOrUpdate("RemoveManipulations", removePending);
					}
				};

				element.Unloaded += unregisterEvents;
				// The stored handler is what RemoveManipulations calls, and it is replaced each
				// time handlers are registered.
				storage.AddOrUpdate("RemoveManipulations", unregisterEvents);
			};

			if (element.IsLoaded)
				registerEvents(element, null);
			else
			{
				// Until the element loads, removing manipulations only needs to detach the pending
				// Loaded handler.
				element.InsertRouteEventHandler("Loaded", registerEvents);

				unregisterEvents = (s, e) => element.Loaded -= registerEvents;
				storage.AddOrUpdate("RemoveManipulations", unregisterEvents);
			}
		}

		/// <summary>
		/// Remueve todas las manipulaciones del elemento.
		/// </summary>
		public static void RemoveManipulations(FrameworkElement element)
		{
			if (element != null)
			{
				// TryRemove makes sure each stored unregister handler is called at most once.
				if (ControlUtils.GetStorage(element).TryRemove("RemoveManipulations", out object handler))
					((RoutedEventHandler)handler)(element, null);
			}
		}
		#endregion

		#region CalculateBounding

		/// <summary>
		/// Calcula el area del bounding para un elemento.
		/// </summary>
		/// <param name="elementContainer">Elemento contendor de la manipulación.</param>
		private static Rect CalculateDragBoundingRect(FrameworkElement elementContainer, ManipulationOptions options, int padding = 0)
		{
			// An explicit BoundingRect takes precedence; otherwise the bounds are the
			// BoundingContainer, or the element's own panel, shrunk by padding on every side and
			// mapped into the panel's coordinates.
			if (options.BoundingRect.IsNullOrEmpty())
			{
				//Si no se estableció un contenedor, entonces utilizar el contenedor del elemento.
				FrameworkElement el = options.BoundingContainer ?? elementContainer;
				FrameworkElement element = el;
				double padX = Math.Min(padding, element.ActualWidth / 2), padY = Math.Min(padding, element.ActualHeight / 2);
				return element.TransformToVisual(elementContainer).TransformBounds(new Rect(padX, padY, element.ActualWidth - padX * 2, element.ActualHeight - padY * 2));
			}

			return options.BoundingRect;
		}
		#endregion

		#region Bounding

		/// <summary>
		/// Finaliza la manipulación del elemento.
		/// </summary>
		public static void StopManipulation(FrameworkElement element)
		{
			if (element == null) return;

			// Any exception while stopping is swallowed, so callers always continue.
			try
			{
				if (Manipulation.IsManipulationActive(element))
					Manipulation.CompleteManipulation(element);

				//Finalizar todas las animaciones del objeto que están anclados a las propiedades de la manipulación.
				ArtefactAnimator.StopEase(element.RenderTransform, MatrixTransform.MatrixProperty);

				ArtefactAnimator.StopEase(element, "width", "height");

				element.SetValue(IsInManipulationPropertyKey, false);
			}
			catch { }
		}

		/// <summary>
		/// Trae el elemento al limite del bounding y zoom del area de manipulación.
		/// </summary>
		/// <param name="element">Elemento.</param>
		/// <param name="time">Tiempo de animación.</param>
		/// <param name="onComplete">Acción se invoca al finalizar el movimiento.</param>
		public static bool BringsElementInManipulationBoundary(FrameworkElement element, double time = 1, Action onComplete = null)
		{
			Matrix referenceMatrix = element.RenderTransform.Value;

			bool result = BringsMatrixInManipulationBoundary(ref referenceMatrix, element);
			if (result)
			{
				StopManipulation(element);
				ArtefactAnimator.AddEase(element.RenderTransform, MatrixTransform.MatrixProperty, referenceMatrix, time, AnimationTransitions.SineEaseOut, 0).OnComplete((s, p) => onComplete?.Invoke());
			}
			else
				onComplete?.Invoke();

			return result;
		}

		/// <summary>
		/// Trae la matrix al limite del bounding y zoom del area de manipulación.
		/// </summary>
		/// <param name="matrix">Matrix a manipular.</param>
		/// <param name="element">Elemento que esta siendo manipulado.</param>
		/// <param name="elementSize">Tamaño del elemento, si se omite o es <see cref="Size.Empty"/>, utiliza las medida actual del elemento.</param>
		public static bool BringsMatrixInManipulationBoundary(ref Matrix matrix, FrameworkElement element, Size elementSize = default, Action onComplete = null)
		{
			if (elementSize.IsNullOrEmpty()) elementSize = new Size(element.ActualWidth, element.ActualHeight);

			Panel elementContainer = element.FindRecursiveParent<Panel>();

			var options = GetManipulationOptions(element) ?? new ManipulationOptions();

			return InternalBringsMatrixInManipulationBoundary(ref matrix, elementContainer, options, elementSize);

		}
		private static bool InternalBringsMatrixInManipulationBoundary(ref Matrix matrix, FrameworkElement elementContainer, ManipulationOptions elementOptions, Size elementSize)
		{
			//Limites del bounding anclado
			Rect dragBondaryRect = CalculateDragBoundingRect(elementContainer, elementOptions, 80);
			RectangleGeometry elementGeometry = new RectangleGeometry(new Rect(0, 0, elementSize.Width, elementSize.Height), 0, 0, new MatrixTransform(matrix));
			RectangleGeometry dragBoonding = new RectangleGeometry(dragBondaryRect);

			// Any overlap with the inset area counts as in bounds; otherwise the element moves
			// along the shortest gap between the two shapes.
			if (dragBoonding.FillContainsWithDetail(elementGeometry) != IntersectionDetail.Empty)
				return false;

			Point[] path = MathExtensions.GetShortDistance(elementGeometry, dragBoonding);
			matrix.Translate(path[1].X - path[0].X, path[1].Y - path[0].Y);
			return true;
		}

		/// <summary>
		/// Trae el elemento al limite del bounding conteniendo todo el elemento.
		/// </summary>
		/// <param name="element">Elemento.</param>
		/// <param name="time">Tiempo de animación, si es 0 o menor el movimiento se aplica sin animación.</param>
		/// <param name="offset">Margen entre en area del bounding y el elemento.</param>
		/// <param name="onComplete">Acción se invoca al finalizar el movimiento.</param>
		public static bool BringsElementInsideManipulationBoundary(FrameworkElement element, double time = 1, int offset = 0, Action onComplete = null)
		{
			Matrix referenceMatrix = element.RenderTransform.Value;

			bool result = BringsMatrixInsideManipulationBoundary(ref referenceMatrix, element, Size.Empty, offset);
			if (result)
			{
				StopManipulation(element);

				if (time <= 0)
				{
					(element.RenderTransform as MatrixTransform).Matrix = referenceMatrix;
					onComplete?.Invoke();
				}
				else
					ArtefactAnimator.AddEase(element.RenderTransform, MatrixTransform.MatrixProperty, referenceMatrix, time, AnimationTransitions.SineEaseOut, 0).OnComplete((s, p) => onComplete?.Invoke());
			}
			else
				onComplete?.Invoke();

			return result;
		}

		/// <summary>
		/// Calcula el punto que es necesario moverse para que el elemento este contenido en un area con un margen opcional dentro del bounding del area de la manipulación.
		/// </summary>
		/// <param name="matrix">Matrix a manipular.</param>
		/// <param name="element">Elemento que esta siendo manipulado.</param>
		/// <param name="elementSize">Tamaño del elemento, si se omite o es <see cref="Size.Empty"/>, utiliza las medida actual del elemento.</param>
		/// <param name="offset">Margen entre en area del bounding y el elemento.</param>
		public static bool BringsMatrixInsideManipulationBoundary(ref Matrix matrix, FrameworkElement element, Size elementSize = default, int offset = 0)
		{
			if (elementSize.IsNullOrEmpty())
				elementSize = new Size(element.ActualWidth, element.ActualHeight);

			Panel elementContainer = element.FindRecursiveParent<Panel>();
			ManipulationOptions options = GetManipulationOptions(element) ?? new ManipulationOptions();

			return InternalBringsMatrixInsideManipulationBoundary(ref matrix, elementContainer, options, elementSize, offset);
		}
		public static bool InternalBringsMatrixInsideManipulationBoundary(ref Matrix matrix, FrameworkElement elementContainer, ManipulationOptions elementOptions, Size elementSize, int offset = 0)
		{
			//Limites del bounding anclado
			Rect dragBondaryRect = CalculateDragBoundingRect(elementContainer, elementOptions);

			// A positive offset shrinks the area on each side. Example: 0,0,500,400 with offset 10
			// becomes 10,10,480,380.
			if (offset != 0)
				dragBondaryRect = new Rect(dragBondaryRect.X + offset, dragBondaryRect.Y + offset, dragBondaryRect.Width - offset * 2, dragBondaryRect.Height - offset * 2);

			//Calcular la cantidad de movimiento que necesita el elemento para estar dentro del boundary.
			RectangleGeometry geometry = new RectangleGeometry(new Rect(0, 0, elementSize.Width, elementSize.Height), 0, 0, new MatrixTransform(matrix));

			Point path = CalculateGeometryInsideOffset(geometry, dragBondaryRect);

			// Returns true only when the matrix was moved.
			if (path.X != 0 || path.Y != 0)
			{
				matrix.Translate(path.X, path.Y);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Calcular la cantidad de movimiento que necesita el elemento para estar dentro del boundary.
		/// </summary>
		/// <param name="elementGeometry">Area del elemento.</param>
		/// <param name="boundingRect">Area del limite.</param>
		public static Point CalculateGeometryInsideOffset(RectangleGeometry elementGeometry, Rect boundingRect)
		{
			//Si el limite contiene al elemento o el elemento contiene al limite no hay movimiento.
			RectangleGeometry boundingGeometry = new RectangleGeometry(boundingRect);
			bool boundingContainsElement = boundingGeometry.FillContainsWithDetail(elementGeometry) == IntersectionDetail.FullyContains;
			bool elementContainsBounding = elementGeometry.FillContainsWithDetail(boundingGeometry) == IntersectionDetail.FullyContains;
			if (boundingContainsElement || elementContainsBounding)
				return new Point(0, 0);

			//Obtenemos el area del elemento a ontrolar
			Rect elementRect = elementGeometry.Bounds;

			//La cantidad de movimiento a efectuar.
			double offX = 0, offY = 0;

			//Si el area del elemete es más grande que el area del limite vamos a calcular en que dirección debemos centrar el elemento para visualizar la mayor cantidad posible.
			if (elementRect.Width > boundingRect.Width)
			{
				if (elementRect.Left > boundingRect.Left)
				{
					offX = boundingRect.Left - elementRect.Left;
				}
				else if(elementRect.Right < boundingRect.Right)
				{
					offX = boundingRect.Right - elementRect.Right;
				}
				
				
			}
			else {
				if (elementRect.Left < boundingRect.Left)
				{
					offX = boundingRect.Left - elementRect.Left;
				}
				else if (boundingRect.Right < elementRect.Right)
				{
					offX = boundingRect.Right - elementRect.Right;
				}
			}
			//Verificar si el alto del elemento es más grande de que el alto del bounding asi mismo calcular la dirección de movimiento.
			if (elementRect.Height > boundingRect.Height)
			{
				if (elementRect.Top > boundingRect.Top)
				{
					offY = boundingRect.Top - elementRect.Top;
				}
				else if(elementRect.Bottom < boundingRect.Bottom)
				{
					offY = boundingRect.Bottom - elementRect.Bottom;
				}
			}
			else
			{
				if (elementRect.Top < boundingRect.Top)
				{
					offY = boundingRect.Top - elementRect.Top;
				}
				else if (boundingRect.Bottom < elementRect.Bottom)
				{
					offY = boundingRect.Bottom - elementRect.Bottom;
				}
			}

			return new Point(offX, offY);
		}
		#endregion

		#region IsOutsideBounding

		/// <summary>
		/// Verifica se o elemento esta fora das delimitações da area de limite da manipulação.
		/// </summary>
		/// <param name="element">Elemento a ser validado.</param>
		private static bool IsElementOutsideBounding(FrameworkElement element, FrameworkElement elementContainer, ManipulationOptions elementOptions)
		{
			int padding = 0;
			// Matches the 80 unit inset used when bringing a PartiallyInside element back.
			if (elementOptions.BoundingMode == BoundingMode.PartiallyInside)
				padding = 80;

			Rect dragBoundingRect = CalculateDragBoundingRect(elementContainer, elementOptions, padding);
			RectangleGeometry elementGeometry = new RectangleGeometry(new Rect(0, 0, element.ActualWidth, element.ActualHeight), 0, 0, new MatrixTransform(element.RenderTransform.Value));

			bool isOutsideBounding;
			if (elementOptions.BoundingMode == BoundingMode.FullyInside)
			{
				Point offset = CalculateGeometryInsideOffset(elementGeometry, dragBoundingRect);
				isOutsideBounding = offset.X != 0 || offset.Y != 0;
			}
			else
			{
				// PartiallyInside counts as outside only when the element has no overlap with the
				// inset bounds.
				isOutsideBounding = new RectangleGeometry(dragBoundingRect).FillContainsWithDetail(elementGeometry) == IntersectionDetail.Empty;
			}

			return isOutsideBounding;
		}

		public static bool IsElementOutsideBounding(FrameworkElement element)
		{
			var container = element.FindRecursiveParent<Panel>();
			ManipulationOptions options = GetManipulationOptions(element);

			return IsElementOutsideBounding(element, container, options);
		}

		#endregion


	}
}
