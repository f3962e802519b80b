/*
 * Implements a drop-down whose templated list is moved out of its own canvas and into a window
 * panel while open, placed just under the control, and moved back on close. OpenDropDown attaches
 * window mouse and touch handlers, a selection handler and a ValueChanged handler, then builds one
 * closeAction closure that detaches them all and restores the list. Choosing an item writes Value,
 * which raises ValueChanged, which closes the list. The template must be applied first, because
 * OpenDropDown does nothing while the list or canvas part is missing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Artefact.Animation;
using DravoVo.Utils;

namespace DravoVo
{
    /// <summary>
    /// The parts are looked up by name in OnApplyTemplate; without the canvas or the list, opening
    /// is skipped, while the text box part is only stored.
    /// </summary>
    [TemplatePart(Name = "PART_ListContainer", Type = typeof(Canvas))]
    [TemplatePart(Name = "PART_ListElements", Type = typeof(ListBoxEx))]
    [TemplatePart(Name = "PART_TextBox", Type = typeof(TextBoxEx))]
    public class DropDownListEx : Control
    {
        #region Events
        /// <summary>
        /// Raised from the Value property callback; while the list is open an internal handler is
        /// also subscribed here, so any change of Value, even one made from outside, closes the
        /// list.
        /// </summary>
        public event EventHandler ValueChanged;
        #endregion

        #region Dependency properties
        public static readonly DependencyProperty AllowCustomValueProperty =
            DependencyProperty.Register("AllowCustomValue", typeof(bool), typeof(DropDownListEx),
                new PropertyMetadata(false));

        /// <summary>
        /// Gets or sets whether a custom value is allowed; when set, a tap does not open the drop down
        /// </summary>
        public bool AllowCustomValue
        {
            get { return (bool)GetValue(AllowCustomValueProperty); }
            set { SetValue(AllowCustomValueProperty, value); }
        }

        public static readonly DependencyProperty ForceDragProperty =
            DependencyProperty.Register("ForceDrag", typeof(bool), typeof(DropDownListEx), 
                new PropertyMetadata(false));

        public bool ForceDrag
        {
            get { return (bool)GetValue(ForceDragProperty); }
            set { SetValue(ForceDragProperty, value); }
        }

        /// <summary>
        /// Read only in OpenDropDown, to find which item to scroll to; it is not assigned to the
        /// list here.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IList<Object>), typeof(DropDownListEx), 
                new PropertyMetadata(new List<Object>()));

        public IList<Object> ItemsSource
        {
            get { return (IList<Object>)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        /// <summary>
        /// WPF calls OnValueChanged only when the new value differs from the old one, so setting
        /// the same item again raises no ValueChanged.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(Object), typeof(DropDownListEx), 
                new PropertyMetadata(OnValueChanged));

        public Object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DropDownListEx)d).OnValueChanged(e);
        }

        private void OnValueChanged(DependencyPropertyChangedEventArgs e)
        {
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Registered with null metadata, so IsDropDownOpen starts at false.
        /// </summary>
        public static readonly DependencyPropertyKey IsDropDownOpenPropertyKey =
            DependencyProperty.RegisterReadOnly("IsDropDownOpen", typeof(bool), typeof(DropDownListEx),
                null);

        public static readonly DependencyProperty IsDropDownOpenProperty = IsDropDownOpenPropertyKey.DependencyProperty;

        public bool IsDropDownOpen
        {
            get { return (bool)GetValue(IsDropDownOpenProperty); }
            private set { SetValue(IsDropDownOpenPropertyKey, value); }
        }
        #endregion

        #region Constructor
        public DropDownListEx()
        {
            Loaded += Control_Load;
            Unloaded += Control_Unloaded;
        }
        #endregion

        #region Mouse events
        /// <summary>
        /// Removing before adding keeps a single tap handler if Loaded fires again after the
        /// control is reloaded.
        /// </summary>
        void Control_Load(object sender, RoutedEventArgs e)
        {
            Gesture.SetIsTapEnabled(this, true);
            Gesture.RemoveTapHandler(this, Tap);
            Gesture.AddTapHandler(this, Tap);
            PreviewMouseDown += Control_PreviewMouseDown;
        }

        /// <summary>
        /// A tap only opens; closing is left to the window handlers, a selection, a Value change or
        /// the command.
        /// </summary>
        void Tap(object sender, ParamRoutedEventArgs<System.Object> e)
        {
            if (!AllowCustomValue && !IsDropDownOpen)
            {
                OpenDropDown();
            }
        }

        /// <summary>
        /// In the preview phase, marks as handled every mouse down that IsInElement does not place
        /// in the list, so handlers that skip handled events do not see it.
        /// </summary>
        protected void Control_PreviewMouseDown(
          Object sender,
          MouseButtonEventArgs e)
        {
            if (!e.IsInElement(list))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Closing on unload returns the list from the window panel to the control's own canvas.
        /// </summary>
        void Control_Unloaded(object sender, RoutedEventArgs e)
        {
            CloseDropDown();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            listContainer = GetTemplateChild("PART_ListContainer") as Canvas;
            list = GetTemplateChild("PART_ListElements") as ListBoxEx;
            textValue = GetTemplateChild("PART_TextBox") as TextBoxEx;
            if (list != null)
            {
                list.NormalizeTransformGroup();
            }
        }
        #endregion

        #region Drop down actions
        /// <summary>
        /// Created once on first read; each execution toggles between open and closed.
        /// </summary>
        public RelayCommand OpenDropDownCommand
        {
            get
            {
                if (_OpenDropDownCommand == null)
                {
                    _OpenDropDownCommand = new RelayCommand(OnOpenDropDown);
                }
                return _OpenDropDownCommand;
            }
        }

        void OnOpenDropDown(Object value)
        {
            if (IsDropDownOpen)
            {
                CloseDropDown();
            }
            else
            {
                OpenDropDown();
            }
        }

        public void OpenDropDown()
        {
            // Declared before the closures so each lambda captures the same variables, letting
            // closeAction detach the exact delegates attached at the end of this method.
            Window baseWindow = null;
            MouseButtonEventHandler previewMouseDown = null;
            EventHandler<TouchEventArgs> previewTouchDown = null;
            EventHandler valueChanged = null;
            SelectionChangedEventHandler selectionChanged = null;
            Panel panel = null;

            if (IsDropDownOpen)
            {
                return;
            }

            if (listContainer != null && list != null)
            {
                // Gets the root window
                baseWindow = Window.GetWindow(this);
                panel = baseWindow?.FindRecursiveChild<Panel>();
                // With no panel the method returns early and IsDropDownOpen stays false.
                if (panel == null)
                {
                    return;
                }

                // Close any previous drop down
                closeAction?.Invoke();

                // Get control bounds related to the root window
                Rect bounds = this.GetBounds(panel);

                // Detaches the list from the template canvas, because a UIElement can sit in only
                // one panel at a time.
                listContainer.Children.Clear();

                // Make the list visual get all window space with the auxiliar canvas
                Grid.SetColumnSpan(list, Int32.MaxValue);
                Grid.SetRowSpan(list, Int32.MaxValue);

                // Place the list below the control
                list.OffsetTo(bounds.X, bounds.Y + bounds.Height);

                // Prepare the list size
                list.MinWidth = bounds.Width;
                // Leaves a 5 pixel margin; for example, with a panel 800 wide and the control at X
                // 100, MaxWidth is 695; with a panel 600 high and the control at Y 50 and 30 high,
                // MaxHeight is 515.
                list.MaxWidth = panel.ActualWidth - bounds.X - 5;
                list.MaxHeight = panel.ActualHeight - bounds.Y - bounds.Height - 5;

                // Reverses the open steps and clears itself, so a second close finds closeAction
                // null and does nothing.
                closeAction = () =>
                {
                    baseWindow.MouseDown -= previewMouseDown;
                    baseWindow.TouchDown -= previewTouchDown;
                    ValueChanged -= valueChanged;
                    list.SelectionChanged -= selectionChanged;
                    panel.Children.Remove(list);
                    listContainer.Children.Add(list);
                    IsDropDownOpen = false;
                    closeAction = null;
                };
                // When a selection writes a new Value, this handler closes first, and the explicit
                // close in selectionChanged then finds closeAction null.
                valueChanged = (sx, ex) =>
                {
                    closeAction?.Invoke();
                };

                // Auto-close if some mouse down is happening outside the control and the drop down
                previewMouseDown = (sx, ex) =>
                {
                    // Presses in the list are left for selection and presses on the control for
                    // tap and the command; any other press on the window closes the list.
                    if (ex.IsInElement(list))
                    {
                        return;
                    }
                    else
                    {
                        if (ex.IsOverElement(this))
                        {
                            return;
                        }
                        else
                        {
                            closeAction?.Invoke();
                            return;
                        }
                    }
                };
                // Auto-close if some touch down is happening outside the control and the drop down
                previewTouchDown = (sx, ex) =>
                {
                    // Same rule as the mouse handler, applied to touch input.
                    if (ex.IsInElement(list))
                    {
                        return;
                    }
                    else
                    {
                        if (ex.IsOverElement(this))
                        {
                            return;
                        }
                        else
                        {
                            closeAction?.Invoke();
                            return;
                        }
                    }
                };
                selectionChanged = (sx, ex) =>
                {
                    // An index of -1 means no item is selected, and that case leaves the list
                    // open.
                    if (list.SelectedIndex >= 0)
                    {
                        Value = list.SelectedValue;
                        closeAction?.Invoke();
                    }
                };

                // Find the actual value of the list
                var source = ItemsSource;
                Object selected = null;
                if (source != null)
                {
                    // If Value equals the second item, that item is chosen; if Value matches
                    // nothing, the first item is used; an empty source gives null and no
                    // scrolling.
                    selected = source.FirstOrDefault((item) => Object.Equals(item, Value)) ?? source.FirstOrDefault();
                }
                // Cleared so that picking the item that was selected before still counts as a
                // selection change; this runs before selectionChanged is attached, so it cannot
                // trigger a close.
                list.SelectedIndex = -1;

                // Add the list as child of the window
                panel.Children.Add(list);
                // Brings the list's layout up to date in its new panel before ScrollIntoView runs.
                list.UpdateLayout();

                // Scroll the list to the actual value
                if (selected != null)
                {
                    list.ScrollIntoView(selected);
                }

                // Handlers are attached only after the list is in the panel, and IsDropDownOpen is
                // set last, once everything is wired.
                baseWindow.TouchDown += previewTouchDown;
                baseWindow.MouseDown += previewMouseDown;
                list.SelectionChanged += selectionChanged;
                ValueChanged += valueChanged;
                IsDropDownOpen = true;
            }
        }

        /// <summary>
        /// Does nothing when the list is not open.
        /// </summary>
        public void CloseDropDown()
        {
            if (closeAction != null)
            {
                closeAction();
            }
        }
        #endregion

        #region Auxiliar members
        private Canvas listContainer;
        private ListBoxEx list;
        /// <summary>
        /// Non-null only while the list is open; it is the one path that undoes OpenDropDown.
        /// </summary>
        private Action closeAction;
        private TextBoxEx textValue;
        #endregion

        #region OpenDropDown command
        private RelayCommand _OpenDropDownCommand;
        #endregion
    }
}
