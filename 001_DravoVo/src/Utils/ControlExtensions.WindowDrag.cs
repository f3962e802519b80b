#pragma warning disable CA1416
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace DravoVo.Utils
{
  public static partial class ControlExtensions
  {
    /// <summary>
    /// Lets the user move the window by dragging it with the mouse.
    /// </summary>
    /// <param name="window">The window being dragged.</param>
    /// <param name="cancelDown">Allows the mouse down starting a drag gesture to be canceled.</param>
    public static void DragWithMouse(this Window window, Func<MouseButtonEventArgs, bool?> cancelDown = null)
    {
      var isInDrag = false;
      var allowDrag = false;
      var startPosition = new Point();

      //Respond when the user presses the mouse over the element.
      window.PreviewMouseLeftButtonDown += (sender, eventArgs) =>
      {
        if (eventArgs.LeftButton == MouseButtonState.Pressed)
        {
          if (cancelDown?.Invoke(eventArgs) == true)
            return;
          startPosition = eventArgs.GetPosition(window);
          isInDrag = false;
          // The press only arms a drag; moving the window waits for the threshold in the move
          // handler.
          allowDrag = ControlExtensions.CanStartDrag(eventArgs, false);
        }
      };

      window.PreviewMouseMove += (sender, eventArgs) =>
      {
        if (allowDrag && eventArgs.LeftButton == MouseButtonState.Pressed)
        {
          if (!isInDrag)
          {
            var position = eventArgs.GetPosition(window);
            // The drag starts only once the pointer has moved 5 device-independent units on either
            // axis from the press, so a plain click never moves the window.
            if (Math.Abs(startPosition.X - position.X) >= 5d || Math.Abs(startPosition.Y - position.Y) >= 5d)
            {
              isInDrag = true;
              // Capturing keeps move and button-up events coming to the window even when a quick
              // drag leaves its bounds.
              window.CaptureMouse();
            }
          }

          if (isInDrag)
          {
            var mpos = eventArgs.GetPosition(window);
            // The offset is taken from the press point each move, not the last move: since the
            // window shifts under the pointer, the press point stays under the cursor.
            window.Left += mpos.X - startPosition.X;
            window.Top += mpos.Y - startPosition.Y;
          }
        }
      };

      window.PreviewMouseLeftButtonUp += (sender, eventArgs) =>
      {
        allowDrag = isInDrag = false;
        window.ReleaseMouseCapture();
      };

      window.LostFocus += (sender, eventArgs) =>
      {
        allowDrag = isInDrag = false;
      };
    }

    /// <summary>
    /// Waits for a <see cref="FrameworkElement"/> to load or unload.
    /// </summary>
    /// <param name="element">The element to wait for it to load.</param>
    public static async Task WaitForLoaded(this FrameworkElement element)
    {
      if (element.IsLoaded)
        return;

      var tcs = new TaskCompletionSource<bool>();
      // Either event completes the wait, so an element that unloads before loading does not leave
      // the caller waiting forever.
      RoutedEventHandler loadedAction = (sx, ex) => tcs.TrySetResult(true);
      element.Loaded += loadedAction;
      element.Unloaded += loadedAction;
      await tcs.Task;
      element.Loaded -= loadedAction;
      element.Unloaded -= loadedAction;
    }
  }
}
#pragma warning restore CA1416
