using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Threading;
using DravoVo.TouchUtils;
using DravoVo.Utils;
using Screen = System.Windows.Forms.Screen;

namespace DravoVo
{
	/// <summary>
	/// Base window implementation to define some common initialization processes
	/// </summary>
	public class BaseWindow : Window
	{
		#region Fields

		/// <summary>
		/// Signals if window is in closing process, prevents some exceptions
		/// </summary>
		protected bool isClosing;

		/// <summary>
		/// Signals if window is loaded
		/// </summary>
		protected bool isLoaded;

		/// <summary>
		/// Signals if window implements tablet pointers
		/// </summary>
		protected bool isPointersEnhanced;

		IntPtr mHandle;

		double mDpi;

		WindowState mLastState;

		#endregion

		#region Properties

		/// <summary>
		/// The native handle to the window object
		/// </summary>
		public IntPtr Handle
		{
			get { return mHandle; }
			protected set { mHandle = value; }
		}

		/// <summary>
		/// The DPI factor. For examples 1 for 96 DPI (100% zoom), 1.25 for 120 DPI (125% zoom)
		/// </summary>
		public double FactorDPI
		{
			get { return mDpi; }
			protected set { mDpi = value; }
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Default constructor
		/// </summary>
		public BaseWindow()

			: this(true)
		{
		}

		/// <summary>
		/// Constructor which allows to create tablet enhanced window or not
		/// </summary>
		/// <param name="enhancePointers"></param>
		public BaseWindow(bool enhancePointers)
		{
			Initialize(enhancePointers);
		}

		#endregion

		#region Methods

		void Initialize(bool enhancePointers)
		{
			isPointersEnhanced = enhancePointers;

			this.Initialized += (sender, e) => OnInitialized();

			this.Unloaded += (sender, e) => OnUnloaded();
			// Language and the thread cultures are set in the constructor, before XAML bindings
			// are evaluated, so the first render already uses the app culture.
			Language = XmlLanguage.GetLanguage(App.Current.CurrentCulture.IetfLanguageTag);
			Thread.CurrentThread.CurrentUICulture = App.Current.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = App.Current.CurrentCulture;
			Messenger.Default.RegisterAction(this, "AppCultureChanged", (Action<CultureInfo>)(culture =>
			{
				this.Language = XmlLanguage.GetLanguage(culture.IetfLanguageTag);
				// The thread cultures come from App.Current.CurrentCulture rather than the culture
				// argument. Only Language uses the argument.
				Thread.CurrentThread.CurrentCulture = App.Current.CurrentCulture;
				Thread.CurrentThread.CurrentUICulture = App.Current.CurrentCulture;

				// Bound text in TextBlocks and Runs is read again so that culture-dependent
				// converters and formatting pick up the new culture.
				this.FindRecursiveChilds<TextBlock>().ForEach(t =>
				{
					var bExp = t.GetBindingExpression(TextBlock.TextProperty);
					if (bExp == null) return;
					bExp.UpdateTarget();
				});

				this.FindRecursiveChilds<Run>().ForEach(t =>
				{
					var bExp = t.GetBindingExpression(Run.TextProperty);
					if (bExp == null) return;
					bExp.UpdateTarget();
				});
			}));
			SizeChanged += (sender, e) => OnSizeChanged(e);
			mLastState = this.WindowState;
			Loaded += (sender, e) => OnLoaded();
		}

		/// <summary>
		/// Do not call this directly
		/// </summary>
		protected virtual void OnInitialized()
		{
			if (isPointersEnhanced)
			{
				SystemUtils.DisableWPFTabletSupport();
			}

			// A window with no owner is attached to the first visible LayerWindow. If none is
			// visible, Owner stays null.
			if (this.Owner == null)
				this.Owner
					= Application.Current.Windows.Cast<Window>()
						.Where(win => win.IsVisible)
						.Where(win => win is LayerWindow)
						.Select(win => (LayerWindow)win).FirstOrDefault();
		}

		/// <summary>
		/// Do not call this directly
		/// </summary>
		/// <param name="e"></param>
		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);

			this.Handle = new WindowInteropHelper(this).Handle;
			this.FactorDPI = this.GetDpiFactor();
		}

		/// <summary>
		/// Do not call this directly
		/// </summary>
		/// <param name="e"></param>
		protected override void OnActivated(EventArgs e)
		{
			base.OnActivated(e);
		}

		/// <summary>
		/// Called when Loaded event does occur
		/// </summary>
		protected virtual void OnLoaded()
		{
			// The handle may still be unset here, so EnsureHandle creates it. Both the handle and
			// the DPI factor must be valid before pointer registration and centring.
			if (this.Handle == IntPtr.Zero)
			{
				this.Handle = new WindowInteropHelper(this).EnsureHandle();
				this.FactorDPI = this.GetDpiFactor();
			}

			if (isPointersEnhanced)
			{
				NativePointerDevice.RegisterEvents(this, TouchDeviceType.Standard);
			}

			this.isLoaded = true;
			// Other parts learn of the window only after the handle, pointers and isLoaded are
			// ready.
			Messenger.Default.Notify("AppWindowOpened", this);
		}

		/// <summary>
		/// Called when SizeChanged event does occur
		/// </summary>
		/// <param name="e"></param>
		protected virtual void OnSizeChanged(SizeChangedEventArgs e)
		{
			if (this.isClosing)
			{
				return;
			}

			// SizeChanged also fires for plain resizes. OnWindowStateChanged runs only when
			// WindowState actually differs from the last one seen.
			if (this.WindowState == this.mLastState)
			{
				return;
			}

			this.mLastState = this.WindowState;
			this.OnWindowStateChanged(e);
		}

		/// <summary>
		/// Called when Unloaded event does occur
		/// </summary>
		protected virtual void OnUnloaded()
		{
			// This removes the culture-change handler that Initialize registered for this window,
			// then announces the close.
			Messenger.Default.UnregisterAction(this);
			Messenger.Default.Notify("AppWindowClosed", this);
		}

		/// <summary>
		/// Called when Closing event does occur
		/// </summary>
		/// <param name="e"></param>
		protected override void OnClosing(CancelEventArgs e)
		{
			base.OnClosing(e);
			// This is set only when no handler cancelled the close. Once set, OnSizeChanged stops
			// reporting state changes.
			isClosing = !e.Cancel;
		}

		/// <summary>
		/// Called when the window state has changed
		/// </summary>
		/// <param name="e"></param>
		protected virtual void OnWindowStateChanged(EventArgs e)
		{
		}

		/// <summary>
		/// Centers current window in default screen
		/// </summary>
		/// <param name="offsetY"></param>
		protected void CenterToScreen(int offsetY = 0)
		{
			this.CenterToScreen(null, offsetY);
		}

		/// <summary>
		/// Centers current window in defined screen
		/// </summary>
		/// <param name="screen"></param>
		/// <param name="offsetY"></param>
		protected void CenterToScreen(Screen screen, int offsetY = 0)
		{
			if (screen == null)
			{
				screen = Screen.FromHandle(this.Handle);
			}

			var screenRect = screen.WorkingArea;

			// Dividing the WPF size by FactorDPI rescales it before centring. For example, a
			// working area 1920 wide and a window 800 wide at factor 1.25 give (1920 - 640) / 2 =
			// 640.
			int x = screenRect.Left + (int)((screenRect.Width - this.ActualWidth / this.FactorDPI) / 2D);
			int y = screenRect.Top + (int)((screenRect.Height - this.ActualHeight / this.FactorDPI) / 2D);

			this.WindowStartupLocation = WindowStartupLocation.Manual;
			// The flags keep the current size and z-order and leave the owner's z-order alone, so
			// only the position changes. The top edge is kept at least 10 pixels down, even when
			// offsetY pushes the window above the screen.
			DravoVo.Utils.SystemUtils.SetWindowPos(this.Handle, 0, x, Math.Max(screenRect.Top + 10, y + offsetY), 0, 0, 0x00000200 | 0x00000001 | 0x00000004);
		}

		/// <summary>
		/// Centers current window in main screen
		/// </summary>
		/// <param name="offsetY"></param>
		protected void CenterToMainScreen(int offsetY = 0)
		{
			// If the stored bounds are empty, the screen holding this window is used. Otherwise
			// the screen whose working area contains the bounds' centre is chosen, and null falls
			// back the same way.
			var r = ApplicationManager.Default.ScreenBounds;

			if (r.Width <= 0 || r.Height <= 0)
			{
				this.CenterToScreen(null, offsetY);
				return;
			}

			var center = new Point(r.Left + r.Width / 2, r.Top + r.Height / 2);
			var screen = Screen.AllScreens.FirstOrDefault(s => center.X >= s.WorkingArea.Left &&
															   center.X <= s.WorkingArea.Right &&
															   center.Y >= s.WorkingArea.Top &&
															   center.Y <= s.WorkingArea.Bottom);

			this.CenterToScreen(screen, offsetY);
		}

		#endregion
	}
}
