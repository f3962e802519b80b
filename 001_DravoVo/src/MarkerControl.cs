/*
 * A bordered marker whose background colour the user picks from a popup swatch list.
 * OpenSetBackground, reached through OpenSetBackgroundCommand, builds a BrushSelector inside a new
 * PopupMenu. It adds that popup to the Panel that holds the enclosing PopupMenu and places it
 * above or below the element that invoked the command. Picking a swatch goes through
 * SetBackground, which raises BackgroundChanged. Closing the popup undoes each hookup made on
 * opening.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using Artefact.Animation;
using DravoVo.Utils;

namespace DravoVo
{
    public class MarkerControl : Border
    {
        
        /// <summary>
        /// Raised only from SetBackground, so assigning Background directly does not fire it.
        /// </summary>
        public event DependencyPropertyChangedEventHandler BackgroundChanged;
        public static readonly DependencyProperty BrowsableProperty = DependencyProperty.Register(
            nameof(Browsable),
            typeof(bool),
            typeof(MarkerControl),
            new PropertyMetadata(default(bool), OnBrowsableChanged));

        private RelayCommand _OpenSetBackgroundCommand;

        private static void OnBrowsableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as MarkerControl)?.SetBrowsable((bool)e.NewValue);
        }

        private void SetBrowsable(bool value)
        {
            // When Browsable is false, the marker and its children take no mouse input.
            IsHitTestVisible = value;
        }

        public bool Browsable
        {
            get => (bool)GetValue(BrowsableProperty);
            set => SetValue(BrowsableProperty, value);
        }

        /// <summary>
        /// Built on first access and then reused; its can-execute check always returns true.
        /// </summary>
        public RelayCommand OpenSetBackgroundCommand => _OpenSetBackgroundCommand ??
                                                        (_OpenSetBackgroundCommand = new RelayCommand(OpenSetBackground,
                                                             x => true));

        private void OpenSetBackground(object obj)
        {
            // The command parameter is the anchor for placement; anything that is not a
            // FrameworkElement falls back to this control.
            var element = obj as FrameworkElement ?? this;
            var parent = Window.GetWindow(this);
            if (parent == null) return;

            var popupMenu = ControlExtensions.FindRecursiveParent<PopupMenu>(element);
            // Without an enclosing PopupMenu and a Panel above it, the method opens nothing.
            var panel = popupMenu != null ? ControlExtensions.FindRecursiveParent<Panel>(popupMenu) : null;
            if (panel == null) return;

            EventHandler valueChanged = null;
            
            var colors = new []
            {
                Brushes.White, Brushes.WhiteSmoke, Brushes.LightYellow, Brushes.MistyRose,
                Brushes.PaleTurquoise, Brushes.LightBlue, Brushes.LightGreen, Brushes.LimeGreen, Brushes.DarkGray,
                 Brushes.SteelBlue, Brushes.Black
            };

            var brushSelector = new BrushSelector()
            {
                ItemsSource = colors
            };

            // Matches by brush text, so an unlisted colour or a non-solid Background preselects
            // the first swatch, White.
            var selected = colors.FirstOrDefault(b => b != null && b.ToString() == (Background as SolidColorBrush)?.ToString()) ?? colors.FirstOrDefault();
            
            brushSelector.Value = selected;
            // Kept in a variable so the Closed handler can detach this exact delegate.
            valueChanged = (sx, ex) =>
            {
                this.SetBackground(brushSelector.Value as SolidColorBrush);
            };
            brushSelector.ValueChanged += valueChanged;
            PopupMenu popup = null;
            popup = new PopupMenu()
            {
                Child = brushSelector
            };
            // Oversized spans let the popup cover every row and column when the panel is a Grid.
            Grid.SetColumnSpan(popup, Int32.MaxValue);
            Grid.SetRowSpan(popup, Int32.MaxValue);
            panel.Children.Add(popup);
            popup.Loaded += (sx, ex) => brushSelector.MakeValueVisible();
            popup.Closed += (sx, ex) =>
            {
                popupMenu?.AllowedOutsideElements?.Remove(popup);
                brushSelector.ValueChanged -= valueChanged;
                element.IsHitTestVisible = true;
                popup.Unload();
            };

            var recT = element.GetBounds(panel);
            // The anchor ignores clicks while the popup is open; Closed turns hit testing back on.
            element.IsHitTestVisible = false;
            // The popup is laid out while invisible so ActualHeight is known before it is
            // positioned.
            popup.Opacity = 0;
            popup.Visibility = Visibility.Visible;
            popup.UpdateLayout();
            var p = new Point(recT.Left + recT.Width / 2, recT.Top - 10);
            // For example, an anchor at top 200 gives p.Y 190, so a 150-high popup fits above (190
            // - 150 = 40 > 5). Otherwise it opens below with its arrow turned to point up.
            if (p.Y - popup.ActualHeight > 5)
            {
                popup.ShowAtPoint(p, PopupPosition.CenterTop);
            }
            else
            {
                var arrowCnt = popup.FindRecursiveChildByName<Grid>("arrowCnt");
                if (arrowCnt != null)
                {
                    arrowCnt.NormalizeTransformGroup();
                    arrowCnt.RotateTo(180);
                    arrowCnt.VerticalAlignment = VerticalAlignment.Top;
                    arrowCnt.Margin = new Thickness(0, -11, 0, 0);
                }

                p = new Point(recT.Left + recT.Width / 2, recT.Bottom + 10);
                popup.ShowAtPoint(p, PopupPosition.CenterBottom);
            }

            // The outer menu lists this popup in AllowedOutsideElements until Closed removes it.
            popupMenu?.AllowedOutsideElements?.Add(popup);
        }

        private void SetBackground(SolidColorBrush newValue)
        {
            var oldValue = this.Background;
            // Compares by reference, so reapplying the same brush instance raises no event.
            if (oldValue == newValue) return;
            this.Background = newValue;
            BackgroundChanged?.Invoke(this, new DependencyPropertyChangedEventArgs(BackgroundProperty,oldValue,newValue));
        }
    }
}
