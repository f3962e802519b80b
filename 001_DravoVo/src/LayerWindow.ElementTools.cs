/*
 * Handles three per-element tool buttons in the layer window: resetting an element's rotation,
 * switching it to fullscreen and emailing it. Each handler takes the InkPageElement from the
 * clicked button's DataContext and turns off the button's hit testing. It then waits half a second
 * and returns early if the element is missing or disposed. Otherwise it closes all menus before
 * acting. Any exception is swallowed, and a finally block always makes the button clickable again.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DravoVo.UserControls;
using DravoVo.Utils;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for LayerWindow.xaml
    /// </summary>
    public partial class LayerWindow : BaseWindow
    {
        private async void Button_ClickResetRotation(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            try
            {
                // Turning off hit testing stops repeated clicks from starting overlapping runs
                // while the handler awaits.
                button.IsHitTestVisible = false;
                var element = button.DataContext as InkPageElement;
                await Task.Delay(500);
                // The element may have been disposed during the delay, so it is checked only after
                // the wait.
                if (element == null || element.IsDisposed) return;
                CloseAllMenu();
                // ContainerFromItem gives null when no container has been generated for the
                // element, and then nothing is changed.
                var container = pageElements.ItemContainerGenerator.ContainerFromItem(element) as ListBoxItem;
                if (container != null)
                {
                    // Any running manipulation is stopped first so it does not overwrite the reset
                    // transform.
                    ManipulationUtils.StopManipulation(container);
                    var matrix = container.RenderTransform.Value;
                    var transform = MathExtensions.Decompose2D(matrix);
                    var center = container.GetBounds(drawContainer).Center();
                    // Rotating by the negated current angle about the bounds center cancels the
                    // rotation and keeps the element in place: a 30° element is rotated by −30° to
                    // 0°.
                    var angle = -transform.Rotation;
                    matrix.RotateAt(angle, center.X, center.Y);
                    ManipulationUtils.ApplyManipulationData(container, MathExtensions.Decompose2D(matrix), 0.6, null, null);
                }
            }
            catch { }
            finally { button.IsHitTestVisible = true; }
        }

        private async void Button_ClickFullscreen(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            try
            {
                button.IsHitTestVisible = false;
                var element = button.DataContext as InkPageElement;
                await Task.Delay(500);
                if (element != null && !element.IsDisposed)
                {
                    CloseAllMenu();
                    element.InFullscreen = true;
                }
            }
            catch
            {
            }
            finally
            {
                button.IsHitTestVisible = true;
            }
        }

        private async void Button_ClickEmail(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            try
            {
                button.IsHitTestVisible = false;
                // A direct cast, so a DataContext of another type throws, which the empty catch
                // absorbs.
                var element = (InkPageElement)button.DataContext;
                await Task.Delay(500);
                if (element.IsDisposed) return;
                CloseAllMenu();
                element.Editable = false;
                if (ApplicationManager.Default.IsSMTPSettingComplete)
                {
                    var attachment = await element.GetEmailAttachmentAsync();
                    SendEmailWindow emailWindow = new SendEmailWindow(new List<EmailAttachment> { attachment })
                    {
                        Owner = this
                    };
                    // If the layer window starts closing while the email dialog is open, the
                    // dialog is asked to close too.
                    System.ComponentModel.CancelEventHandler Window_Closing = (sx, ex) =>
                    {
                        if (emailWindow.IsVisible)
                        {
                            emailWindow.TryClose();
                        }
                    };
                    this.Closing += Window_Closing;
                    emailWindow.ShowDialog();
                    // The handler is removed once the dialog returns, so handlers do not pile up
                    // over repeated clicks.
                    this.Closing -= Window_Closing;
                }
                else
                {
                    // Without complete SMTP settings, no attachment is built and the user only
                    // sees a prompt.
                    PromptDialog.Prompt(this, LanguageDictionary.Default.GetValue("LayerSMTPIncomplete"), null);
                }
            }
            catch
            {

            }
            finally
            {
                button.IsHitTestVisible=true;
            }
        }
    }
}
