/*
 * Shows the items of the shared ADDriveManager.Default in a list, opens non-file items when tapped
 * and passes file drags on to the host. The manager is set as the DataContext. Each time the
 * control becomes visible, the manager reloads its current items. While the control is loaded, the
 * manager's ItemsChanged event scrolls the list back to the top. Dependency properties set the
 * theme brushes, multi-selection, drag-out and the file extensions the list filter lets through.
 * Drag events from the inner list are raised again as this control's own events, and drags of
 * non-file items are cancelled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using DravoVo.Utils;

namespace DravoVo
{
    /// <summary>
    /// AD Drive Manager
    /// </summary>
    public partial class ADManagerControl : UserControl
    {
        #region Dependency properties

        // ThemeColor Dependency Property
        public static readonly DependencyProperty ThemeColorProperty = DependencyProperty.Register(nameof(ThemeColor), typeof(ThemeColor), typeof(ADManagerControl), new PropertyMetadata(ThemeColor.White, OnThemeColorChanged));

        // Get/Set
        public ThemeColor ThemeColor
        {
            // Reads through the dependency property system, so a binding or style can supply the
            // value. A set that changes the value runs OnThemeColorChanged through the registered
            // callback.
            get { return (ThemeColor)GetValue(ThemeColorProperty); }
            set { SetValue(ThemeColorProperty, value); }
        }

        // Call when ThemeColor changed
        private static void OnThemeColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as ADManagerControl).OnThemeColorChanged();
        }

        // Call when ThemeColor changed
        private void OnThemeColorChanged()
        {
            // Only White picks the light palette, and every other ThemeColor value gets the dark
            // one. Each brush found by key has its Color changed in place, so everything painted
            // with that brush repaints without new bindings. The callback runs only when the value
            // changes, so while ThemeColor stays at its White default the brushes keep the colors
            // they were defined with in the resources.
            if (ThemeColor == ThemeColor.White)
            {
                (TryFindResource("DefaultItemColor") as SolidColorBrush).Color = Utils.Converter.ToColor("#F5F5F5");
                (TryFindResource("TextColor") as SolidColorBrush).Color = Colors.Black;
                (TryFindResource("BackItemsColor") as SolidColorBrush).Color = Colors.White;
                (TryFindResource("SelectedItemColor") as SolidColorBrush).Color = DravoVo.Utils.Converter.ToColor("#EEDDDDDD");
                (TryFindResource("BackSearchColor") as SolidColorBrush).Color = Colors.Transparent;
                (TryFindResource("PanelBorderBrush") as SolidColorBrush).Color = Utils.Converter.ToColor("#FFBBBBBB");
                (TryFindResource("DragOutBrush") as SolidColorBrush).Color = Utils.Converter.ToColor("#FF9000");
                (TryFindResource("InvertedTextColor") as SolidColorBrush).Color = Colors.Black;
            }
            else
            {
                (TryFindResource("BackItemsColor") as SolidColorBrush).Color = Utils.Converter.ToColor("#515455");
                (TryFindResource("TextColor") as SolidColorBrush).Color = Colors.White;
                (TryFindResource("DefaultItemColor") as SolidColorBrush).Color = Utils.Converter.ToColor("#575b5c");
                (TryFindResource("SelectedItemColor") as SolidColorBrush).Color = Utils.Converter.ToColor("#868889");
                (TryFindResource("BackSearchColor") as SolidColorBrush).Color = Utils.Converter.ToColor("#606162");
                (TryFindResource("PanelBorderBrush") as SolidColorBrush).Color = Utils.Converter.ToColor("#515354");
                (TryFindResource("DragOutBrush") as SolidColorBrush).Color = Utils.Converter.ToColor("#FF9000");
                (TryFindResource("InvertedTextColor") as SolidColorBrush).Color = Colors.Black;
            }
        }

        // SelectedItems Dependency Property
        public static readonly DependencyProperty SelectedItemsProperty = DependencyProperty.Register("SelectedItems", typeof(IList), typeof(ADManagerControl), new PropertyMetadata(null));

        // Get/Set
        public IList SelectedItems
        {
            // Defaults to null and has no change callback, so setting it runs no code in this
            // control.
            get { return (IList)GetValue(SelectedItemsProperty); }
            set { SetValue(SelectedItemsProperty, value); }
        }

        // MultiSelectEnabled Dependency Property
        public static readonly DependencyProperty MultiSelectEnabledProperty = DependencyProperty.Register(nameof(MultiSelectEnabled), typeof(bool), typeof(ADManagerControl), new PropertyMetadata(true));

        // Get/Set
        public bool MultiSelectEnabled
        {
            // Defaults to true and has no change callback.
            get { return (bool)GetValue(MultiSelectEnabledProperty); }
            set { SetValue(MultiSelectEnabledProperty, value); }
        }

        // IsDragOutEnabled Dependency Property
        public static readonly DependencyProperty IsDragOutEnabledProperty = DependencyProperty.Register(nameof(IsDragOutEnabled), typeof(bool), typeof(ADManagerControl), new PropertyMetadata(true));

        // Get/Set
        public bool IsDragOutEnabled
        {
            // Defaults to true and has no change callback. Whether a drag may start is decided
            // separately in ListItems_DrawItemStarting.
            get { return (bool)GetValue(IsDragOutEnabledProperty); }
            set { SetValue(IsDragOutEnabledProperty, value); }
        }

        // AllowedExtensions Dependency Property
        public static readonly DependencyProperty AllowedExtensionsProperty = DependencyProperty.Register("AllowedExtensions", typeof(string[]), typeof(ADManagerControl), new PropertyMetadata(null));

        // Get/Set
        public string[] AllowedExtensions
        {
            // Entries are compared with the result of Path.GetExtension, which includes the
            // leading dot. An entry of ".pdf" matches "report.pdf", but an entry of "pdf" matches
            // no file. Null or an empty array turns the filter off.
            get { return (string[])GetValue(AllowedExtensionsProperty); }
            set { SetValue(AllowedExtensionsProperty, value); }
        }

        #endregion

        #region Events

        // DragItemStarting event
        public event CancelParamEventHandler<ListBoxItem> DragItemStarting;

        // DragItemsMove event
        public event EventHandler<Point> DragMoved;

        // DragItemsOut event
        public event EventHandler<DragItems> DragItemsOut;
        #endregion

        #region Constructor

        // Constructor
        public ADManagerControl()
        {
            // Initialize Component
            InitializeComponent();

            // Loaded event
            Loaded += Control_Loaded;
            // Pairs with the Loaded handler: the control subscribes to the shared manager's
            // ItemsChanged when it is loaded and unsubscribes when it is unloaded. A control that
            // is unloaded and loaded again therefore ends up with a single subscription.
            Unloaded += Control_Unloaded;

            // Set DataContext
            DataContext = ADDriveManager.Default;

            // ItemTap
            listItems.ItemTap += ListItems_ItemTap;

            // IsVisibleChanged
            this.IsVisibleChanged += Control_IsVisibleChanged;
        }

        // Called when IsVisibleChanged
        private void Control_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Exit if control or is not visible
            if (!IsVisible)
                return;

            // Reload current items
            ADDriveManager.Default.ReloadCurrentItems();
        }

        // Called when Control unloaded
        private void Control_Unloaded(object sender, EventArgs e)
        {
            // Because the manager is the shared Default instance, a handler left attached would
            // keep scrolling this list after the control has left the visual tree.
            ADDriveManager.Default.ItemsChanged -= ADDriveManager_ItemsChanged;
        }
        // Called when Control loaded
        private void Control_Loaded(object sender, EventArgs e)
        {
            // Attach event handler to ItemsChanged
            ADDriveManager.Default.ItemsChanged += ADDriveManager_ItemsChanged;
        }

        // Called when ItemsChanged
        private void ADDriveManager_ItemsChanged(object sender, EventArgs e)
        {
            // Exit if list not defined
            if (listItems == null)
                return;

            // Scroll to top
            listItems.ScrollToTop();
        }

        // Shift text left if it is wider than its panel
        private void TextBlock_LeftAlignCheck(object sender, SizeChangedEventArgs e)
        {
            // Get TextBlock
            TextBlock source = sender as TextBlock;

            // Get parent Panel
            Panel panel = source.FindRecursiveParent<Panel>();

            // Get TextBlock with
            double width = source.ActualWidth - panel.ActualWidth;

            // Check width
            if (width <= 0)
                source.Margin = new Thickness(0, 0, 0, 0);
            else
                source.Margin = new Thickness(-width, 0, 0, 0);
        }

        // Tap item
        private async void ListItems_ItemTap(object sender, TapItemEventArgs e)
        {
            // Define item
            ADManagerItem item = null;

            // Get CheckBox
            CheckBoxEx checkBox = e.Element.FindRecursiveChild<CheckBoxEx>();

            // Check if Tap over CheckBox
            if (checkBox != null && Gesture.IsTapOverElement(listItems, checkBox))
                return;

            // Get item
            item = e.Element.DataContext as ADManagerItem;

            // Select item
            listItems.SelectedItem = item;

            // Exit if it is a file
            if (item.Type == ADItemType.File)
                return;

            // At this point the tap was not on the check box and the item is not a file. Hit
            // testing on the list stays off during the bounce and the 500 ms wait, so a second tap
            // cannot arrive before the manager's SelectedItem is set. The finally block turns hit
            // testing back on even if the bounce or the assignment throws. The empty catch keeps
            // that exception out of this async void handler.
            try
            {
                // Before
                listItems.IsHitTestVisible = false;

                // Execute tap effect
                e.Element.Bounce(0.9);

                // Wait
                await Task.Delay(500);

                // Select item on AD
                ADDriveManager.Default.SelectedItem = item;
            }
            catch
            {
            }
            finally
            {
                // After
                if (listItems != null)
                    listItems.IsHitTestVisible = true;
            }
        }

        // Called when a ListBoxItem is starting to drag
        private void ListItems_DrawItemStarting(object sender, CancelParamEventArgs<ListBoxItem> e)
        {
            // Call event
            DragItemStarting?.Invoke(this, e);
          

            // Get item
            ADManagerItem item = e.Parameter.DataContext as ADManagerItem;

            // Check if it is a file
            if (item != null && item.Type != ADItemType.File)
            {
                // Cancel draw
                e.Cancel = true;
            }
        }

        // Drag out items
        private void ListItems_DragItemsOut(object sender, DragItems dragItems)
        {
            // Call event
            DragItemsOut?.Invoke(this, dragItems);
        }

        // Drag move items
        private void ListItems_DragMoved(object sender, Point point)
        {
            // Call event
            DragMoved?.Invoke(this, point);
        }
        #endregion

        #region Filter

        // Filter list of items
        private void FilteredFolderItems_Filter(object sender, FilterEventArgs e)
        {
            // Exit if there are no AllowedExtensions
            if (AllowedExtensions == null || AllowedExtensions.Length == 0)
                return;

            // Get item
            if (e.Item is ADManagerFile file)
            {
                // Get File Extension
                string ext = Path.GetExtension(file.Name);

                // Check if extension is allowed
                if (!AllowedExtensions.Any(fe => string.Equals(fe, ext, StringComparison.OrdinalIgnoreCase)))
                {
                    // Hides a file whose extension matches no entry, ignoring case. With { ".jpg"
                    // }, "photo.JPG" gives ".JPG" and is kept, while "notes.txt" gives ".txt" and
                    // is hidden. Items that are not ADManagerFile never reach this line, so this
                    // filter does not hide them.
                    e.Accepted = false;
                    return;
                }
            }
        }

        #endregion
    }
}
