using System;
using System.Linq;
using DravoVo.Utils;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Media;
using Artefact.Animation;
using System.Timers;
using System.Runtime.InteropServices;
using System.Media;
using System.Windows;
using Application = System.Windows.Application;
using Timer = System.Timers.Timer;
using System.Windows.Controls;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
#if OTHER_VERSION // a DravoVo.Utils.MessageBox that exists nowhere; nothing here uses it (README)
using MessageBox = DravoVo.Utils.MessageBox;
#endif
using Point = System.Windows.Point;

namespace DravoVo
{
	/// <summary>
	/// Lógica interna para LauncherWindow.xaml
	/// </summary>
	public partial class LauncherWindow : BaseWindow
	{
		#region Campos
			Guid appGuid = new Guid("74b61f60-6535-482f-b7ba-52fc171ac34d");
			Guid screencastGuid = new Guid("28ce4c56-3271-4d6f-b46d-d2b771e7a935");
			System.Action removeMenuManipulations;
			int currentZIndex = 1;
			MouseHook mouseHook;
		#endregion		
		
		#region DependencyProperties
			/// <summary>
			/// Propiedad de dependecia para el número de elementos por fila
			/// </summary>
			private static readonly DependencyPropertyKey ItemsInRowPropertyKey = DependencyProperty.RegisterReadOnly("ItemsInRow", typeof(int), typeof(LauncherWindow), new PropertyMetadata(3));
			public static readonly DependencyProperty ItemsInRowProperty = ItemsInRowPropertyKey.DependencyProperty;
			/// <summary>
			/// Propiedad de dependecia para el número de elementos por página
			/// </summary>
			private static readonly DependencyPropertyKey ItemsInPagePropertyKey = DependencyProperty.RegisterReadOnly("ItemsInPage", typeof(int), typeof(LauncherWindow), new PropertyMetadata(9));
			public static readonly DependencyProperty ItemsInPageProperty = ItemsInPagePropertyKey.DependencyProperty;
			/// <summary>
			/// Propiedad de dependecia para la altura de una fila
			/// </summary>
			private static readonly DependencyPropertyKey RowHeightPropertyKey = DependencyProperty.RegisterReadOnly("RowHeight", typeof(int), typeof(LauncherWindow), new PropertyMetadata(312));
			public static readonly DependencyProperty RowHeightProperty = RowHeightPropertyKey.DependencyProperty;
			/// <summary>
			/// Propiedad de dependecia para la anchura de una fila
			/// </summary>
			private static readonly DependencyPropertyKey RowWidthPropertyKey = DependencyProperty.RegisterReadOnly("RowWidth", typeof(int), typeof(LauncherWindow), new PropertyMetadata(800));
			public static readonly DependencyProperty RowWidthProperty = RowWidthPropertyKey.DependencyProperty;
			/// <summary>
			/// Propiedad de dependecia para el número máximo de páginas
			/// </summary>
			private static readonly DependencyPropertyKey MaxPagePropertyKey = DependencyProperty.RegisterReadOnly("MaxPage", typeof(int), typeof(LauncherWindow), new PropertyMetadata(0));
			public static readonly DependencyProperty MaxPageProperty = MaxPagePropertyKey.DependencyProperty;
			/// <summary>
			/// Propiedad de dependecia para la página actual
			/// </summary>
			public static readonly DependencyProperty CurrentPageProperty = DependencyProperty.Register("CurrentPage", typeof(double), typeof(LauncherWindow), new PropertyMetadata((double)0, OnCurrentPageChanged, CoerceCurrentPageChanged));
			/// <summary>
			/// Propiedad de dependecia para el número de elementos por fila (solo lectura)
			/// </summary>
			public int ItemsInRow
			{
				get { return (int)GetValue(ItemsInRowProperty); }
				private set { SetValue(ItemsInRowPropertyKey, value); }
			}
			/// <summary>
			/// Propiedad de dependecia para el número de elementos por página
			/// </summary>
			public int ItemsInPage
			{
				get { return (int)GetValue(ItemsInPageProperty); }
				set { SetValue(ItemsInPagePropertyKey, value); }
			}
			/// <summary>
			/// Propiedad de dependecia para la altura de una fila (solo lectura)
			/// </summary>
			public int RowHeight
			{
				get { return (int)GetValue(RowHeightProperty); }
				private set { SetValue(RowHeightPropertyKey, value); }
			}
			/// <summary>
			/// Propiedad de dependecia para la anchura de una fila (solo lectura)
			/// </summary>
			public int RowWidth
			{
				get { return (int)GetValue(RowWidthProperty); }
				private set { SetValue(RowWidthPropertyKey, value); }
			}			
			/// <summary>
			/// Propiedad de dependecia para el número máximo de páginas
			/// </summary>
			public int MaxPage
			{
				get { return (int)GetValue(MaxPageProperty); }
				private set { SetValue(MaxPagePropertyKey, value); }
			}
			/// <summary>
			/// Evento para cuando se cambia la página actual
			/// </summary>
			public event DependencyPropertyChangedEventHandler CurrentPageChanged;
			/// <summary>
			/// Propiedad de dependecia para la página actual
			/// </summary>
			public double CurrentPage
			{
				get { return (double)GetValue(CurrentPageProperty); }
				set { SetValue(CurrentPageProperty, value); }
			}
			private static void OnCurrentPageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
			{
				(d as LauncherWindow).RaiseCurrentPageChangedEvent(e);
			}
			private static object CoerceCurrentPageChanged(DependencyObject d, object value)
			{
				// Keeps the page between -0.2 and MaxPage+0.2 so a drag can overshoot either end a
				// little and still spring back, then rounds to 3 decimals so tiny animation steps
				// don't raise change events. Example: MaxPage 2 and value 2.57 give 2.2.
				return Math.Round(Math.Min(Math.Max(Converter.ToDouble(value), -0.2), (d as LauncherWindow).MaxPage+0.2), 3);
			}
			private void RaiseCurrentPageChangedEvent(DependencyPropertyChangedEventArgs e)
			{
				var handler = CurrentPageChanged;
				if (handler != null)
					handler(this, e);
				// Direction comes from the sign of the change, so the page entering view is the
				// one drawn on top.
				GoToItem(Convert.ToDouble(e.NewValue), (double)e.NewValue > (double)e.OldValue ? MenuDirection.Forward : MenuDirection.Backward);
			}
			
			public void GoToItem(double value, MenuDirection dir = MenuDirection.Forward)
			{
				// Layout widths and pages only exist once the window has loaded. Animating while
				// it closes would touch controls that are being torn down.
				if (!IsLoaded)
					return;
				if (isClosing)
					return;
				if (PagesContainer.Children.Count <= 0)
					return;

				// Floor and ceiling pick the two pages that show during a transition. When value
				// is a whole number both are the same page, which is then shown fully at offset 0.
				var previous = (int)Math.Floor(value);
				var actual = (int)Math.Ceiling(value);
				var itemCount = PagesContainer.Children.Count;
				for (int i = 0; i < itemCount; i++)
				{
					FrameworkElement fe = PagesContainer.Children[i] as FrameworkElement;
					if (fe == null)
						continue;
					TranslateTransform transform = fe.RenderTransform as TranslateTransform;
					if (transform == null)
					{
						transform = new TranslateTransform();
						fe.RenderTransform = transform;
					}
					// The pages shown are made visible: DrawItems hid every page but the current one,
					// and the last branch below hides the pages left behind.
					if (i == actual || i == previous)
						fe.Visibility = Visibility.Visible;
					// The incoming page fades in with the fraction already travelled and the
					// outgoing page fades out with the fraction left, so their opacities always
					// add up to 1. Example: at 1.3 they are 0.3 and 0.7.
					if (i == actual)//Item Actual
					{
						if (previous == actual)
						{
							fe.Opacity = 1;
							transform.X = 0;
						}
						else
						{
							fe.AutoAlphaTo(Math.Max(0, Math.Min(1, Math.Round(value - previous, 2))));
							// The incoming page slides in from its right edge: at value 1.3
							// between pages 1 and 2 it sits 0.3 widths left of its start plus a
							// tenth of the 0.7 still left to travel, so it settles at offset 0
							// when value reaches the next whole page.
							transform.X = Math.Round(-(value - previous) * fe.GetEstandarizedActualWidth() + (actual - value) * fe.GetEstandarizedActualWidth() / 10 + fe.ActualWidth, 2);
						}
						if (dir == MenuDirection.Forward)
						{
							// The page moving into view is raised above the rest by bumping a
							// shared counter that only ever grows. Bringing the page forward only
							// when it sits below the counter keeps it from climbing on every
							// animation step.
							if (Panel.GetZIndex(fe) < currentZIndex)
							{
								++currentZIndex;
								Panel.SetZIndex(fe, currentZIndex);
							}
						}
					}
					else if (i == previous)//Item Anterior
					{
						fe.Opacity = Math.Max(0, Math.Min(1, Math.Round(actual - value, 2)));
						transform.X = Math.Round(-(value - previous) * fe.ActualWidth + (value - previous) * fe.GetEstandarizedActualWidth() / 10, 2);
						// When paging backward it is the floor page that comes into view, so that
						// page is the one raised to the top.
						if (dir == MenuDirection.Backward)
						{
							if (Panel.GetZIndex(fe) < currentZIndex)
							{
								++currentZIndex;
								Panel.SetZIndex(fe, currentZIndex);
							}
						}
					}
					else
					{
						fe.AutoAlphaTo(0);
					}
				}
			}
		#endregion
		
		#region Constructores
			/// <summary>
			/// Constructor de la ventana
			/// </summary>
			public LauncherWindow()
			{
				Title = string.Format("{0} - {1}", App.Current.OwnerCustomizations.AppName, LanguageDictionary.Default.GetValue("LauncherTitle"));
				SizeChanged += OnSizeChanged;
				InitializeComponent();
			}
		#endregion

		#region Metodos Sobreescritos
			/// <summary>
			/// Inicialización
			/// </summary>
			protected override void OnInitialized()
			{
				ShowInTaskbar = false;
				Owner = null;
			}
			/// <summary>
			/// Se ejecuta cuando se inicializa el código no administrado de WPF de la ventana
			/// </summary>
			protected override void OnSourceInitialized(EventArgs e)
			{
				// The tool-window extended style keeps the launcher out of the taskbar and Alt+Tab
				// list, which ShowInTaskbar alone does not cover. The style is written back only
				// when it actually changes.
				var exstyle = SystemUtils.GetWindowLong(Handle, SystemUtils.GWL_EXSTYLE);
				var styles = exstyle | (uint) SystemUtils.Base.WS_EX_TOOLWINDOW;
				if (exstyle != styles)
					SystemUtils.SetWindowLong(Handle, SystemUtils.GWL_EXSTYLE, styles);
				base.OnSourceInitialized(e);
				// Sends the window to the bottom of the Z order once, without moving, resizing or
				// activating it, so it stays behind every other window.
				SystemUtils.SetWindowPos(Handle, SystemUtils.HWND_BOTTOM, 0, 0, 0, 0, SystemUtils.SetWindowPosFlags.SWP_NOMOVE | SystemUtils.SetWindowPosFlags.SWP_NOSIZE | SystemUtils.SetWindowPosFlags.SWP_NOACTIVATE);
				((HwndSource)HwndSource.FromHwnd(Handle)).AddHook(WndProc);
				ResetPositionAndDimensions();
			}
			private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
			{
				switch (msg)
				{
					case SystemUtils.Base.WM_WINDOWPOSCHANGING:
						{
							SystemUtils.WINDOWPOS wpos = SystemUtils.WINDOWPOS.FromMessage(lParam);
							// Blocks every later Z-order change, including from activation or
							// clicks, so the window stays where it was put at the bottom.
							wpos.flags |= SystemUtils.SetWindowPosFlags.SWP_NOZORDER;
							wpos.UpdateMessage(lParam);
						}
						break;
				}
				return IntPtr.Zero;
			}
			/// <summary>
			/// En la carga de la ventana
			/// </summary>
			protected async override void OnLoaded()
			{
				base.OnLoaded();
				if (LauncherManager.Default.Items != null)
					LauncherManager.Default.Items.CollectionChanged += ItemsCollectionChanged;
				ApplicationManager.Default.PropertyChanged += ApplicationManager_PropertyChanged;
				WindowsUtils.TaskBarStateChanged += TaskBarStateChanged;
			}
			/// <summary>
			/// Antes de descargar la ventana
			/// </summary>
			protected override void OnUnloaded()
			{
				ApplicationManager.Default.PropertyChanged -= ApplicationManager_PropertyChanged;
				if (LauncherManager.Default.Items != null)
					LauncherManager.Default.Items.CollectionChanged -= ItemsCollectionChanged;
				WindowsUtils.TaskBarStateChanged -= TaskBarStateChanged;
				// Releases the menu manipulation handlers and the mouse hook, so nothing keeps
				// calling into a window that has been unloaded.
				if (removeMenuManipulations != null)
					removeMenuManipulations();
				if (mouseHook != null)
					mouseHook.Dispose();
				base.OnUnloaded();
			}
		#endregion
		
		#region Metodos
			/// <summary>
			/// Se ejecuta cuando el tamaño de la ventana cambia
			/// </summary>
			void OnSizeChanged(object sender, SizeChangedEventArgs e)
			{
				// A null argument falls back to the work area. Heights under 730 get the compact
				// 105 header, and a zero height leaves the header as it is.
				var size = e?.NewSize ?? SystemParameters.WorkArea.Size;
				if (size.Height > 0)
				{
					if (size.Height < 730)
						TopContainer.Height = 105;
					else
						TopContainer.Height = 140;
				}
			}
			/// <summary>
			/// Modifica el tamaño y la posición de la ventana
			/// </summary>
			void ResetPositionAndDimensions()
			{
				var area = ApplicationManager.Default.ScreenBounds;
				int x, y, width, height;
				// When topmost or hiding the desktop, the window covers the whole screen, taskbar
				// included. Otherwise it shrinks around the taskbar.
				if (Topmost || ApplicationManager.Default.HideDesktop)
				{
					y = area.Top;
					x = area.Left;
					height = area.Height;
					width = area.Width;
				}
				else
				{
					var state = WindowsUtils.GetTaskbarState();
					var screen = System.Windows.Forms.Screen.PrimaryScreen;
					y = area.Top;
					x = area.Left;
					height = area.Height;
					width = area.Width;
					// An auto-hidden taskbar takes up no working area, so the window gives up just
					// one pixel on the taskbar's edge. That keeps that edge free for the mouse to
					// bring the taskbar out.
					if (state.AutoHide)
					{
						switch (state.Position)
						{
							case TaskbarPosition.Bottom:
								height--;
								break;
							case TaskbarPosition.Top:
								y++;
								break;
							case TaskbarPosition.Left:
								x++;
								break;
							case TaskbarPosition.Right:
								width--;
								break;
						}
					}
					else
					{
						switch (state.Position)
						{
							case TaskbarPosition.Bottom:
								// The taskbar's thickness is the difference between the primary
								// screen's bounds and its working area. Example: bounds 1080 and
								// working area 1040 give 40.
								height -= (screen.Bounds.Height - screen.WorkingArea.Height);
								break;
							case TaskbarPosition.Top:
								y += (screen.Bounds.Height - screen.WorkingArea.Height);
								height -= (screen.Bounds.Height - screen.WorkingArea.Height);
								break;
							case TaskbarPosition.Left:
								x += (screen.Bounds.Width - screen.WorkingArea.Width);
								width -= (screen.Bounds.Width - screen.WorkingArea.Width);
								break;
							case TaskbarPosition.Right:
								// Trims the width only when the area is exactly the primary
								// screen's width. On a span of several screens the right-hand
								// taskbar is not on this edge.
								if (width == screen.Bounds.Width)
									width -= (screen.Bounds.Width - screen.WorkingArea.Width);
								break;
						}
					}
				}
				
				WindowState = WindowState.Normal;
				var flags = SystemUtils.SetWindowPosFlags.SWP_NOZORDER | SystemUtils.SetWindowPosFlags.SWP_NOACTIVATE | SystemUtils.SetWindowPosFlags.SWP_NOOWNERZORDER;
				// With more than one screen, a first placement one pixel off and smaller forces a
				// real move before the final one. Otherwise the second call could match the
				// current rectangle and be skipped, leaving a stale size.
				if (System.Windows.Forms.Screen.AllScreens.Count() > 1)
					SystemUtils.SetWindowPos(Handle, SystemUtils.HWND_TOP, 1, 1, width - 1, height - 1, flags);
				SystemUtils.SetWindowPos(Handle, SystemUtils.HWND_TOP, x, y, width, height, flags);
			}
		#endregion
	}
}
