/*
 * Two menu click handlers follow the same pattern: disable the clicked control's hit testing, wait
 * 250 ms, stop if the window is closing, act, then re-enable the control in finally. The text
 * handler creates a note element on the current page, stores the current drawing colour as its
 * JSON state, selects it in move mode, and loads localized default text into it.
 * FlyToIconAnimation holds a border, a target rect and an icon. When the border loads, it shrinks
 * and moves the border onto that rect, fades it out, bounces the icon and unloads the border.
 */
using Artefact.Animation;
using Microsoft.Win32;
using Newtonsoft.Json;
using Remago.SOLRITRA.Connectors.Entities;
using DravoVo.Utils;
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using WorksMinBack;
using Color = System.Drawing.Color;
using Point = System.Windows.Point;

namespace DravoVo
{
    /// <summary>
    /// Логика взаимодействия для LayerWindow.xaml
    /// </summary>
    public partial class LayerWindow : BaseWindow
    {

        private async void LeftButtonDown_MenuAddText(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            FrameworkElement btn = sender as FrameworkElement;
            try
            {
                // The early returns below still pass through finally, so the control is always
                // made clickable again, including after errors, which the empty catch ignores.
                btn.IsHitTestVisible = false;
                await Task.Delay(250);
                if (isClosing) return;
                if (!CheckCanAddNewElementToCurrentPage())
                {
                    return;
                }
                CloseAllMenu();

                // The localized default string is turned into UTF-8 bytes because SetDataAsync
                // takes the element's content as a byte array.
                byte[] data = Encoding.UTF8.GetBytes(LanguageDictionary.Default.GetValue("TextBoxDefault"));
                InkPageElement inkPageElement = CreateNewPageElement("mp_note.txt", point: null, height: 30);
                inkPageElement.State = JsonConvert.SerializeObject(new
                {
                    DrawingColor = ApplicationManager.Default.CurrentDrawingColor.ColorBrush
                });/////////////////////здесь задается базовый цвет текста

                // The handler unsubscribes itself on its first call, so it runs once per element
                // and reapplies move mode and selection once the content exists.
                EventHandler<ListBoxItem> contentCreated = null;
                contentCreated = (ss, ee) =>
                {
                    inkPageElement.ContentCreated -= contentCreated;
                    WhiteboardState = WhiteboardState.ElementsMove;


                    SelectedPageElement = inkPageElement;
                };

                inkPageElement.ContentCreated += contentCreated;
                WhiteboardState = WhiteboardState.ElementsMove;
                SelectedPageElement = inkPageElement;

                await inkPageElement.SetDataAsync(data, null);
            }
            catch { }
            finally
            {
                btn.IsHitTestVisible = true;
            }
        }

        private async void LeftButtonDown_MenuScreenshot(object sender, RoutedEventArgs e)
        {

            Button btn = sender as Button;
            try
            {
                btn.IsHitTestVisible = false;
                await Task.Delay(250);
                if (isClosing) return;
                await ScreenCaptureAsync();
            }
            catch { }
            finally
            {
                btn.IsHitTestVisible = true;
            }
        }

        private sealed class FlyToIconAnimation
        {
            public Border border;
            public Rect rect;
            public System.Windows.Shapes.Path ico;
            public LayerWindow window;

            internal async void OnBorderLoaded(object sx, RoutedEventArgs ex)
            {
                // Waits 350 ms after loading and does nothing if the window began closing
                // meanwhile.
                await Task.Delay(350);
                if (window.isClosing) return;

                // Scale factors are target size over grid size, e.g. a 40-wide rect on an 800-wide
                // grid gives 0.05.
                border.ScaleTo(rect.Width / window.mainGrid.ActualWidth, rect.Height / window.mainGrid.ActualHeight, 0.5, AnimationTransitions.SineEaseOut, 0.0);
                border.OffsetTo(rect.Left, rect.Top, 0.5, AnimationTransitions.SineEaseOut, 0.0)
                    .OnComplete((s2, e2) => DravoVo.Utils.ControlExtensions.Bounce(ico, 0.7, null, false));
                // The 0.7 s fade outlasts the 0.5 s move, and the border is unloaded only when the
                // fade completes.
                border.AutoAlphaCollapsedTo(0.0, 0.7, AnimationTransitions.SineEaseOut, 0.0)
                    .OnComplete((s2, e2) => DravoVo.Utils.ControlExtensions.Unload(border));
            }
        }
    }
}
