/*
 * Opens the draw and background popup menus from toolbar buttons. Each click handler disables its
 * button, waits 250 ms, shows its menu just above the button's centre, and hooks a visibility
 * handler that re-enables the button and detaches itself once the menu hides. The background menu
 * also preloads the current ink page's colour and grid into two lists. It attaches selection
 * handlers that write changes back to that page and, in whiteboard mode, redraw the grid, back
 * image and pen colour and broadcast the change. All three handlers are removed together when the
 * menu closes.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DravoVo.Utils;

namespace DravoVo {

    /// <summary>
    /// LayerWindow.xaml 的交互逻辑
    /// </summary>
    public partial class LayerWindow : BaseWindow {

        /// <summary>
        /// Switches the board to full-draw mode after showing the draw menu; the button stays
        /// unclickable until the menu is hidden.
        /// </summary>
        private async void ButtonToolDrawMenu_Click(object sender, RoutedEventArgs e) {
            Button button = sender as Button;
            try {
                // Blocking hit testing keeps repeated clicks from opening the menu again while it
                // is pending or open; any exception re-enables it in the catch.
                button.IsHitTestVisible = false;
                await Task.Delay(250);
                if (this.isClosing) return;
                Point point = button.GetBounds(this.mainGrid).Center();
                // The 42-pixel upward offset places the menu above the button, anchored at its top
                // centre.
                this.menuDraw.ShowAtPoint(new Point(point.X, point.Y - 42), PopupPosition.CenterTop);
                // Declared as null first so the lambda can refer to itself and unsubscribe.
                DependencyPropertyChangedEventHandler visibilityChanged = null;
                visibilityChanged = new DependencyPropertyChangedEventHandler((sx, ex) => {
                    if (this.menuDraw.IsVisible) return; // Ohter action will close hide this menu, not our self, after 250ms
                    this.menuDraw.IsVisibleChanged -= visibilityChanged;
                    button.IsHitTestVisible = true;
                });
                this.menuDraw.IsVisibleChanged += visibilityChanged;
                this.WhiteboardState = WhiteboardState.FullDraw;
            }
            catch { button.IsHitTestVisible = true; }
        }
        private async void ButtonToolBackgroundMenu_Click(object sender, RoutedEventArgs e) {
            Button button = sender as Button;
            try {
                button.IsHitTestVisible = false;
                await Task.Delay(250);
                if (this.isClosing) return;
                Point point = button.GetBounds(this.mainGrid).Center();
                // Picks the page state for the current mode: for example, whiteboard page key "3"
                // gives "inkWhite§3", and normal mode gives "inkNormal".
                InkPage inkPage = this.GetStateInkPage("ink" + (this.IsWhiteboard ? ("White§" + this.CurrentWhiteboardPageKey) : "Normal"), true);
                var backgroundColors = this.colorsList.ItemsSource as SolidColorBrush[];
                // Brushes are matched by their colour text, such as "#FF000000", because the
                // page's brush and the list's brushes are separate instances. A non-solid or
                // unmatched background falls back to the first list entry.
                var activeBackgroundColor = (inkPage.Background is SolidColorBrush)
                    ? backgroundColors.FirstOrDefault(b => b?.ToString() == (inkPage.Background as SolidColorBrush).ToString())
                    : null;
                if (activeBackgroundColor == null) {
                    activeBackgroundColor = backgroundColors.FirstOrDefault();
                }
                // These selections are made before the selection handlers are attached at the end,
                // so preloading does not write back to the page.
                this.colorsList.SelectedItem = activeBackgroundColor;
                this.gridList.SelectedItem = inkPage.GridType;
                this.menuColors.DataContext = inkPage;
                this.menuColors.ShowAtPoint(new Point(point.X, point.Y - 42), PopupPosition.CenterTop);
                DependencyPropertyChangedEventHandler visibilityChanged = null;
                SelectionChangedEventHandler backgroundValueChanged = null;
                SelectionChangedEventHandler gridValueChanged = null;
                visibilityChanged = new DependencyPropertyChangedEventHandler((sx, ex) => {
                    if (this.menuColors.IsVisible) return; // Ohter action will close hide this menu, not our self, after 250ms
                    this.colorsList.SelectionChanged -= backgroundValueChanged;
                    this.menuColors.IsVisibleChanged -= visibilityChanged;
                    this.gridList.SelectionChanged -= gridValueChanged;
                    button.IsHitTestVisible = true;
                });
                backgroundValueChanged = new SelectionChangedEventHandler((sx, ex) => {
                    SolidColorBrush brush = this.colorsList.SelectedItem as SolidColorBrush;
                    inkPage.Background = brush;
                    if (!this.IsWhiteboard) return;
                    // A colour whose RGB part is black, at any alpha, gets a WhiteSmoke grid;
                    // every other colour, including a null brush, gets a black grid.
                    Color gridColor = (brush?.ToString()?.EndsWith("000000") == true) ? Colors.WhiteSmoke : Colors.Black;
                    this.RedrawBoardGrid(gridColor, inkPage.GridType);
                    this.RedrawBackImage(inkPage.BackgroundFileUrl);
                    this.RedrawPenColorForSameBackgroundColor(inkPage.Background);
                    Messenger.Default.Notify("AppSetPageBackground", this.CurrentWhiteboardPageKey, brush?.ToString());
                });
                gridValueChanged = new SelectionChangedEventHandler((sx, ex) => {
                    // A selection that cannot be converted becomes GridType.None.
                    GridType type = Utils.Converter.ToEnum<GridType>(this.gridList.SelectedItem, GridType.None);
                    inkPage.GridType = type;
                    if (!this.IsWhiteboard) return;
                    Color gridColor = (inkPage.Background?.ToString()?.EndsWith("000000") == true) ? Colors.WhiteSmoke : Colors.Black;
                    this.RedrawBoardGrid(gridColor, type);
                    this.RedrawBackImage(inkPage.BackgroundFileUrl);
                    this.RedrawPenColorForSameBackgroundColor(inkPage.Background);
                    Messenger.Default.Notify("AppSetPageGridType", this.CurrentWhiteboardPageKey, (int)type);
                });
                this.menuColors.IsVisibleChanged += visibilityChanged;
                this.colorsList.SelectionChanged += backgroundValueChanged;
                this.gridList.SelectionChanged += gridValueChanged;
            }
            catch { button.IsHitTestVisible = true; }
        }
    }
}
