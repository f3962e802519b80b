using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Newtonsoft.Json;
using DravoVo.Utils;
using Microsoft.Win32;
using InputManager = System.Windows.Input.InputManager;
using ListBox = System.Windows.Controls.ListBox;
using MouseHook = DravoVo.Utils.MouseHook;

// ReSharper disable StringLiteralTypo

namespace DravoVo
{
  /// <summary>
  /// Layer Window
  /// </summary>
  public partial class LayerWindow : BaseWindow
  {
    /// <summary>Event fired when WhiteboardState property value changes.</summary>
    public event DependencyPropertyChangedEventHandler WhiteboardStateChanged;
    /// <summary>Gets the WhiteboardState property.</summary>
    /// <returns>Current WhiteboardState property value.</returns>
    public WhiteboardState WhiteboardState { get { return (WhiteboardState)GetValue(WhiteboardStateProperty); } private set { SetValue(WhiteboardStateProperty, value); } }

    /// <summary>WhiteboardState property static value changed handler.</summary>
    /// <param name="d">Depedency object instance.</param>
    /// <param name="e">WhiteboardState dependency property value changed event arguments.</param>
    private static void OnWhiteboardStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => (d as LayerWindow)?.OnWhiteboardStateChanged(e);

    /// <summary>WhiteboardState property value changed handler.</summary>
    /// <param name="e">WhiteboardState dependency property value changed event arguments.</param>
    private void OnWhiteboardStateChanged(DependencyPropertyChangedEventArgs e)
    {
      // Listeners are notified before the cursor and selection are updated, so during the event
      // they still see the old cursor and selection.
      this.WhiteboardStateChanged?.Invoke(this, e);

      // Any stroke in progress is ended before the cursor and selection change, so it does not
      // carry over into the new state.
      this.StopCurrentDrawing();

      // The draw cursor is shown only in the FullDraw (drawing) state; null lets the container fall back to its
      // inherited cursor.
      this.drawContainer.Cursor = this.WhiteboardState == WhiteboardState.FullDraw ? this.inkCanvas.Cursor : null;

      switch ((WhiteboardState)e.NewValue)
      {
        case WhiteboardState.FullDraw:
          // In the FullDraw state the selection is kept while the full-screen overlay is visible and
          // cleared otherwise.
          if (!this.fullScreenOverlay.IsVisible)
            this.SelectedPageElement = null;
          break;

        case WhiteboardState.ElementsMove:
          // Entering move mode selects the element with the highest Index, or null when there are
          // no page elements.
          this.SelectedPageElement = this.pageElements.Items.Cast<InkPageElement>().OrderByDescending(pe => pe.ZIndex).FirstOrDefault();
          break;
      }
    }

    /// <summary>Event fired when SelectedPageElement property value changes.</summary>
    public event DependencyPropertyChangedEventHandler SelectedPageElementChanged;
    /// <summary>Gets the SelectedPageElement property.</summary>
    /// <returns>Current SelectedPageElement property value.</returns>
    public InkPageElement SelectedPageElement { get { return (InkPageElement)GetValue(SelectedPageElementProperty); } private set { SetValue(SelectedPageElementProperty, value); } }

    /// <summary>SelectedPageElement property static value changed handler.</summary>
    /// <param name="d">Depedency object instance.</param>
    /// <param name="e">SelectedPageElement dependency property value changed event arguments.</param>
    private static void OnSelectedPageElementChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => (d as LayerWindow)?.OnSelectedPageElementChanged(e);

    /// <summary>SelectedPageElement property value changed handler.</summary>
    /// <param name="e">SelectedPageElement dependency property value changed event arguments.</param>
    private void OnSelectedPageElementChanged(DependencyPropertyChangedEventArgs e)
    {
      // Only the previous element is deselected here; setting IsSelected on the new element is
      // left to other code.
      if (e.OldValue is InkPageElement oldPe)
        oldPe.IsSelected = false;
      this.SelectedPageElementChanged?.Invoke(this, e);
    }

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="LayerWindow"/> class.
    /// </summary>
    public LayerWindow()
    {
      IEnumerable<string> keys = null;
      if (inkPagesState != null)
      {
        // Keys are sorted with the default string comparer, and the last one becomes the current
        // page.
        keys = inkPagesState.Keys?.Where(k => k.StartsWith("inkWhite§")).OrderBy(k => k);
      }

      // When no whiteboard keys are stored, a freshly generated page name is used instead.
      this.CurrentWhiteboardPageKey = keys != null && keys.Count() > 0 ? keys.LastOrDefault().Substring("inkWhite§".Length) : this.GenerateNewWhitePageName();

      // This is set before InitializeComponent and before the window is shown, because WPF rejects
      // changes to AllowsTransparency once the window is displayed.
      this.AllowsTransparency = ApplicationManager.Default.EnableDesktopWriting;

      this.lassoDrawingAttributes = new DrawingAttributes()
      {
        Color = Converter.ToColor("#ff9000"),
        Width = 4,
        Height = 4,
      };

      this.UID = (string)Application.Current.Resources["UID"];

      this.InitializeComponent();
      this.Title = $"{App.Current.OwnerCustomizations.AppName} - Layer";

      SizeChanged += this.OnSizeChanged;
    }

    #endregion Constructors

    #region Methods

    protected override void OnLoaded()
    {
      // The handle and DPI factor are captured only once, even if OnLoaded runs again.
      if (this.Handle == IntPtr.Zero)
      {
        this.Handle = new WindowInteropHelper(this).Handle;
        this.FactorDPI = this.GetDpiFactor();
      }

      // Native pointer events are registered only when enhanced pointers are on; mouse pointer
      // events are always registered.
      if (this.isPointersEnhanced)
        TouchUtils.NativePointerDevice.RegisterEvents(this, App.Current.TouchDeviceType);
      TouchUtils.MousePointerDevice.RegisterEvents(this);

      this.listPages.ItemTap += this.ListPages_ItemTap;
      this.listPages.ItemsSource = previewWhiteboardList;
      this.listUsers.ItemsSource = ClientMeetingManager.Default.Users;
      Gesture.SetIsDoubleTapEnabled(this.pageElements, true);
#if OTHER_VERSION // PageElements_ItemTap rests on a tap state and edit modes of another version (README)
      this.pageElements.ItemTap += this.PageElements_ItemTap;
#else
      this.pageElements.ItemTap += this.PageElements_ElementTap;
#endif
      this.pageElements.ItemDoubleTap += this.PageElements_ItemDoubleTap;
      // Page preview changes are observed only after the list is bound to the same collection.
      previewWhiteboardList.CollectionChanged += this.PagePreview_CollectionChanged;

      this.UpdatePageButtons();
      this.colorsList.ItemsSource = this.layerBackgrounds;

      this.gridList.ItemsSource = new GridType[] { GridType.None, GridType.Line, GridType.Square };

      WindowsUtils.TaskBarStateChanged += this.Windows_TaskBarStateChanged;

      ApplicationManager.Default.PropertyChanged += this.ApplicationManager_PropertyChanged;
      App.Current.PropertyChanged += this.Application_PropertyChanged;
      MarkerManager.Default.MarkerChanged += this.MarkerManager_MarkerChanged;
      ServerMeetingManager.Default.PropertyChanged += this.ServerMeetingManager_PropertyChanged;
      ClientMeetingManager.Default.PropertyChanged += this.ClientMeetingManager_PropertyChanged;

      this.AddCurrentMeetingHandlers();

      this.UpdateServerQR();
      this.UpdateClientConnection();
      this.UpdateSyncVisibility();
      this.UpdateConnectionVisibility();

      // Editing is allowed when any drawing mode is on or the whiteboard is active.
      this._isEditable = ((ApplicationManager.Default.DrawingMode != DrawingMode.None) || App.Current.IsWhiteboardActive);

      this._isWhiteboard = App.Current.IsWhiteboardActive;
      this.SetColorBrush(ApplicationManager.Default.DrawingColor.ColorBrush);
      this.SetDrawingMode(ApplicationManager.Default.DrawingMode);

      this.ResetPositionAndDimensions(true);
      this.SetWhiteboard(App.Current.IsWhiteboardActive);

      this.UpdateDrawCursor();
      this.EnableMultiTouchDraw();

      this.RegisterMessengerEvents();
      // A meeting joined before the overlay loaded (the start's meeting dialog) synced with no
      // receiver here, so its pages were lost: it syncs again now that they are registered.
      if (ApplicationManager.Default.CurrentMeeting?.IsSynchronized == true)
        ApplicationManager.Default.CurrentMeeting.TrySynchronizeAsync().Forget();

      // Save process id of explorer thread.
      this.currProcessID = SystemUtils.GetWindowThreadProcessId(this.Handle);

      FileElementFactoryBase.Initialize();

      this.SetPreviewStroke();

      // The loaded flag is set only after all handlers, modes and layout have been set up.
      this.isLoaded = true;

      Messenger.Default.Notify("AppWindowOpened", this);

      // The hook is started before its handler is attached, so key sequences in between are not
      // delivered to KeyEvent.
      this.keyboardHook = new KeyboardHook();
      this.keyboardHook.Start();

      this.keyboardHook.OnKeyboardSequence += new KeyEventHandlerEx(this.KeyEvent);
    }

    #endregion Methods
  }
}
