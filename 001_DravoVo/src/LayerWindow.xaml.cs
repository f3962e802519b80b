using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Threading;

using DravoVo.Utils;

namespace DravoVo
{
    public partial class LayerWindow : BaseWindow
    {
        /// <summary>
        /// Static, so page state and whiteboard previews are shared by all instances of this
        /// window.
        /// </summary>
        private static readonly Dictionary<string, InkPage> inkPagesState = new Dictionary<string, InkPage>();
        private static readonly ObservableCollection<InkPagePreview> previewWhiteboardList = new ObservableCollection<InkPagePreview>();
        public static string[] AlwaysOnTopApplications = new string[]
        {
            "canvas",
            "ModuleBase",
        };
        private bool _isEditable;
        private readonly Dictionary<string, Color> currentPensColors = new Dictionary<string, Color>();
        private readonly DrawingAttributes lassoDrawingAttributes = new DrawingAttributes();
        private InkCanvasEx cropRefInkCanvas;
        private readonly Dictionary<string, DrawingDetail> drawingDetails = new Dictionary<string, DrawingDetail>();
        private bool isDrawingStart = false;
        private bool _isWhiteboard;
        private DispatcherTimer topMostTimer = new DispatcherTimer();
        private uint currProcessID = 0;
        private string UID = "";
        private CancellationTokenSource pageCTS = new CancellationTokenSource();
        /// <summary>
        /// The preview height is the width times 9/16: 200 by 112.5.
        /// </summary>
        private Size previewSize = new Size(200, 112.5);
        private CancellationTokenSource elementTapCTS = new CancellationTokenSource();
        private SingleSemaphore addElementLocker = new SingleSemaphore();
        private DrawingDetail markerDrawing;
        /// <summary>
        /// Index 0 is null, meaning no layer background; the grid colours come from theme resource
        /// strings converted once when the window is created.
        /// </summary>
        private readonly SolidColorBrush[] layerBackgrounds = new SolidColorBrush[] { null, Brushes.White, Brushes.Black, (SolidColorBrush)new BrushConverter().ConvertFrom(Properties.Resources.SB_Theme_DarkGridColor), (SolidColorBrush)new BrushConverter().ConvertFrom(Properties.Resources.SB_Theme_WhiteGridColor), (SolidColorBrush)new BrushConverter().ConvertFrom(Properties.Resources.SB_Theme_BlackGridColor) };
        private KeyboardHook keyboardHook = new DravoVo.Utils.KeyboardHook();
        public event EventHandler<bool> IsWhiteboardChanged;


        private AsyncRelayCommand _ImportSVGCommand;
#if OTHER_VERSION // its method OnImportSVGAsync stays out (README)
        /// <summary>
        /// import svg
        /// </summary>
        public AsyncRelayCommand ImportSVGCommand => _ImportSVGCommand ?? (_ImportSVGCommand = new AsyncRelayCommand(OnImportSVGAsync));
#endif

#if OTHER_VERSION // rests on App.RaiseWarning, BtoAdd2Images, IsSharing, addImportsToList, imageImports, updateSvgs, which exist nowhere (README)
        private async Task OnImportSVGAsync(object obj)
        {
            // SVG import is refused while the screen is being shared, and a warning is shown
            // instead.
            if (IsSharing)
            {
                await App.RaiseWarning("ScreenSharingActiveText_Warning", this);
                return;
            }



            CloseAllMenu();

            updateSvgs();

            // Each import is added to the list and then placed on the page; with no imports
            // nothing happens after the menus close.
            if (imageImports != null && imageImports.Length > 0)
            {
                foreach (var Import in imageImports)
                {
                    addImportsToList(Import);
                    BtoAdd2Images(Import, 1);
                }
            }
        }
#endif

        private RelayCommand _AddBackgroundFileCommand;
#if OTHER_VERSION // its method OnAddBackgroundFile stays out (README)
        public RelayCommand AddBackgroundFileCommand => _AddBackgroundFileCommand ?? (_AddBackgroundFileCommand = new RelayCommand(OnAddBackgroundFile));
#endif

#if OTHER_VERSION // rests on OnBackgroundFilesSelected, which exists nowhere (README)
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnAddBackgroundFile(object value)
        {
            try
            {
                // Participants without write rights cannot pick a background; outside a meeting
                // the browser opens without this check.
                if (ApplicationManager.Default is Meeting && !((Meeting)ApplicationManager.Default).CanWrite) return;

                PopupPosition openPosition = PopupPosition.CenterMiddle;
                FrameworkElement refElement = null;
                Point? offset = null;
                object[] param = value as object[];
                // The command parameter is either a single element or an array of reference
                // element, popup position and optional offset; with an array, a position that
                // cannot be converted falls back to CenterTop.
                if (param != null && param.Length >= 2)
                {
                    refElement = param[0] as FrameworkElement;
                    openPosition = Converter.ToEnum(param[1], PopupPosition.CenterTop);
                    if (param.Length >= 3) offset = new Point?(Converter.ToPoint(param[2]));
                }
                else
                {
                    refElement = value as FrameworkElement;
                }

                // Without a reference element the popup opens at the centre of the tools area, so
                // other open menus are closed first.
                if (refElement == null)
                {
                    CloseAllMenu();
                }

                System.Windows.Point point = GetPoint(refElement, openPosition, offset);

                FileManager fileSelector = new FileManager();
                fileSelector.AllowMultipleSelection = false;
                fileSelector.TextHeader = LanguageDictionary.Default.GetValue("SelectBackgroundText");
                fileSelector.AllowedExtensions = new string[] { ".jpg", ".jpeg", ".gif", ".png", ".bmp", ".tif", ".tiff", ".svg" };
                // The file manager is attached to the popup container only once its root folder
                // has loaded, so the popup does not show an empty browser while the folder is
                // still being read.
                fileSelector.RootFolderLoaded += (s, e) => { fmngCnt.Child = fileSelector; };
                fileSelector.ItemsSelected += OnBackgroundFilesSelected;

                // The handler is declared before assignment so it can unsubscribe itself; it runs
                // once, when the files popup hides, and then detaches the browser so the next open
                // builds a fresh one.
                System.Windows.DependencyPropertyChangedEventHandler visibilityChanged = null;
                visibilityChanged = (s, e) =>
                {
                    // Only the hide transition matters here; a show event leaves the handler
                    // attached.
                    if ((bool)e.NewValue) return;
                    menuFiles.IsVisibleChanged -= visibilityChanged;
                    fmngCnt.Child = null;
                };
                menuFiles.IsVisibleChanged += visibilityChanged;

                menuFiles.ShowAtPoint(point, openPosition, 0);

                if (refElement != null)
                {
                    menuFilesIndicator.SetValue(TextBlock.ForegroundProperty, new BrushConverter().ConvertFrom("#DEDEDE") as Brush);
                    PopupMenu popupMenu = refElement.FindRecursiveParent<PopupMenu>();
                    if (popupMenu != null)
                    {
                        // When opened from inside another popup, the browser is registered as an
                        // allowed outside element so clicks in it do not close that parent popup;
                        // the Unloaded handler removes it again so the list does not keep stale
                        // browsers.
                        popupMenu.AllowedOutsideElements.Add(fileSelector);
                        fileSelector.Unloaded += (s, e) => { popupMenu.AllowedOutsideElements.Remove(fileSelector); };
                    }
                }
            }
            catch { }
        }
#endif

        private AsyncRelayCommand _UpdatePageBackgroundImage;
#if OTHER_VERSION // its method OnUpdatePageBackgroundImageAsync stays out (README)
        public AsyncRelayCommand UpdatePageBackgroundImage => _UpdatePageBackgroundImage ?? (_UpdatePageBackgroundImage = new AsyncRelayCommand(OnUpdatePageBackgroundImageAsync));
#endif

#if OTHER_VERSION // rests on App.RaiseLoading, App.SaveBackground, App.StopLoading, ApplicationManager.DrawingPageList, BackgroundImage, Meeting.CurrentWhiteboardPage ..., which exist nowhere (README)
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task OnUpdatePageBackgroundImageAsync(object value)
        {
            try
            {
                // Stricter than the file browser check: outside a meeting nothing is applied at
                // all, and read-only participants cannot change the page.
                if (!(ApplicationManager.Default is Meeting) || !((Meeting)ApplicationManager.Default).CanWrite) return;

                BackgroundImage refImage = value as BackgroundImage;
                if (refImage == null) return;

                // On the whiteboard the current page is used; over the desktop it is the last
                // entry of the drawing page list, and an empty list ends the call before any
                // loading indicator is shown.
                InkPage inkPage;
                if (WhiteboardState)
                {
                    inkPage = PageData.CurrentInkPage;
                }
                else
                {
                    if (ApplicationManager.Default.DrawingPageList.Count == 0) return;
                    inkPage = ApplicationManager.Default.DrawingPageList[ApplicationManager.Default.DrawingPageList.Count - 1];
                }

                // The loading indicator is always stopped in the finally block, including after an
                // exception from saving or raising the background.
                await App.RaiseLoading("");
                // The image is saved first and the returned path replaces the selected one, so the
                // path sent to the meeting is the saved copy.
                refImage.FilePath = await App.SaveBackground(refImage.FilePath);

                if (ApplicationManager.Default is Meeting meeting) meeting.RaiseBackgroundImage(refImage.FilePath, inkPage.PageId);

                backgroundBehaviors.ApplyImage(true, DravoVo.BackgroundBehaviors.ImageApplyType.CURRENT);
                updateSvgs();
            }
            catch (Exception ex) { Console.WriteLine("Exception in OnUpdatePAgeBackground"); }
            finally { await App.StopLoading(); }
        }
#endif

        /// <summary>
        /// Returns the popup anchor in toolsContainer coordinates. For example, bounds at left 100,
        /// top 40, width 60, height 20 give (130, 50) for CenterMiddle and (160, 40) for RightTop;
        /// any position not listed, such as CenterTop, gives the top centre (130, 40).
        /// </summary>
        public Point GetPoint(FrameworkElement refElement, PopupPosition position, Point? offset = null)
        {
            // With no reference element the anchor is the centre of toolsContainer itself and the
            // offset is ignored.
            if (refElement == null) return toolsContainer.GetBounds((UIElement)toolsContainer).Center();

            Rect bounds = refElement.GetBounds(toolsContainer);
            double offsetX = offset?.X ?? 0;
            double offsetY = offset?.Y ?? 0;

            if (position == PopupPosition.LeftMiddle) return new Point(bounds.Left + offsetX, bounds.Top + (bounds.Height / 2) + offsetY);
            if (position == PopupPosition.LeftTop) return new Point(bounds.Left + offsetX, bounds.Top + offsetY);
            if (position == PopupPosition.LeftBottom) return new Point(bounds.Left + offsetX, bounds.Bottom + offsetY);
            if (position == PopupPosition.RightTop) return new Point(bounds.Right + offsetX, bounds.Top + offsetY);
            if (position == PopupPosition.RightBottom) return new Point(bounds.Right + offsetX, bounds.Bottom + offsetY);
            if (position == PopupPosition.RightMiddle) return new Point(bounds.Right + offsetX, bounds.Top + (bounds.Height / 2) + offsetY);
            if (position == PopupPosition.CenterMiddle) return new Point(bounds.Left + (bounds.Width / 2) + offsetX, bounds.Top + (bounds.Height / 2) + offsetY);
            if (position == PopupPosition.CenterBottom) return new Point(bounds.Left + (bounds.Width / 2) + offsetX, bounds.Bottom + offsetY);

            return new Point(bounds.Left + (bounds.Width / 2) + offsetX, bounds.Top + offsetY);
        }

        public static readonly DependencyProperty PreviewSizeProperty = DependencyProperty.Register("PreviewSize", typeof(Size), typeof(LayerWindow), new FrameworkPropertyMetadata(Size.Empty, FrameworkPropertyMetadataOptions.AffectsRender));
        public Size PreviewSize
        {
            get { return (Size)GetValue(PreviewSizeProperty); }
            private set { SetValue(PreviewSizeProperty, value); }
        }

        public static readonly DependencyProperty CurrentWhiteboardPageKeyProperty = DependencyProperty.Register("CurrentWhiteboardPageKey", typeof(string), typeof(LayerWindow), new FrameworkPropertyMetadata(null, LayerWindow.OnCurrentWhiteboardPageKeyChanged));
        public event DependencyPropertyChangedEventHandler CurrentWhiteboardPageKeyChanged;
        public string CurrentWhiteboardPageKey
        {
            get { return (string)GetValue(CurrentWhiteboardPageKeyProperty); }
            private set { SetValue(CurrentWhiteboardPageKeyProperty, value); }
        }

        private static void OnCurrentWhiteboardPageKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as LayerWindow)?.OnCurrentWhiteboardPageKeyChanged(e);
        }

        /// <summary>
        /// Page navigation buttons are refreshed on every page key change so they match the new
        /// current page.
        /// </summary>
        private void OnCurrentWhiteboardPageKeyChanged(DependencyPropertyChangedEventArgs e)
        {
            CurrentWhiteboardPageKeyChanged?.Invoke(this, e);
            UpdatePageButtons();
        }

        public static readonly DependencyProperty LassoActiveProperty = DependencyProperty.Register("LassoActive", typeof(bool), typeof(LayerWindow), new FrameworkPropertyMetadata(false, LayerWindow.OnLassoActiveChanged));
        public event DependencyPropertyChangedEventHandler LassoActiveChanged;
        public bool LassoActive
        {
            get { return (bool)GetValue(LassoActiveProperty); }
            private set { SetValue(LassoActiveProperty, value); }
        }

        private static void OnLassoActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as LayerWindow)?.OnLassoActiveChanged(e);
        }

        /// <summary>
        /// Any drawing in progress is stopped before the lasso changes state, so a stroke is not
        /// split between pen and selection modes.
        /// </summary>
        private void OnLassoActiveChanged(DependencyPropertyChangedEventArgs e)
        {
            LassoActiveChanged?.Invoke(this, e);
            StopCurrentDrawing();
            // The selected element is cleared only while the full screen overlay is hidden.
            if (!fullScreenOverlay.IsVisible) SelectedPageElement = null;
            // Turning the lasso off ends any crop in progress before the crop data is cleared; the
            // clear runs on every change.
            if ((bool)e.OldValue)
            {
                StopCrop();
            }
            ClearCropData();
            // Turning the lasso on makes the crop overlay take the presses, so no element under it
            // moves, and gives it the selection cursor and a tap handler that ends the lasso.
            if ((bool)e.NewValue)
            {
#if OTHER_VERSION // the lasso cursor (SelectionTool) exists nowhere (README)
                cropOverlay.Cursor = SelectionTool.SelectionToolIcon.ToCursor();
#endif
                cropOverlay.IsHitTestVisible = true;
                Gesture.SetIsTapEnabled(cropOverlay, true);
                Gesture.AddTapHandler(cropOverlay, CropElement_Tap);
            }
        }

        public static readonly DependencyProperty WhiteboardStateProperty = DependencyProperty.Register("WhiteboardState", typeof(WhiteboardState), typeof(LayerWindow), new FrameworkPropertyMetadata(WhiteboardState.FullDraw, LayerWindow.OnWhiteboardStateChanged));
        public static readonly DependencyProperty SelectedPageElementProperty = DependencyProperty.Register("SelectedPageElement", typeof(InkPageElement), typeof(LayerWindow), new FrameworkPropertyMetadata(null, LayerWindow.OnSelectedPageElementChanged));

        public const int SW_RESTORE = 9;

        internal static LayerWindow Instance;

        [DllImport("user32.dll", EntryPoint = "IsIconic")]
        public static extern bool IsIconic(IntPtr handle);
    }
}
