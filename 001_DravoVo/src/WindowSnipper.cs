using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace DravoVo
{
    /// <summary>
    /// Opens the screen snipping window, or closes it when it is open. The window is the
    /// program's SnippingWindow, found by name; without it the toggle answers false.
    /// </summary>
    public static class WindowSnipper
    {
        public static async Task<bool> ToggleSnipping()
        {
            var application = Application.Current;
            if (application == null)
                return false;

            return await application.Dispatcher.InvokeAsync(() =>
            {
                var open = application.Windows.Cast<Window>().FirstOrDefault(w => w.GetType().Name == "SnippingWindow");
                if (open != null)
                {
                    open.Close();
                    return true;
                }

                var type = typeof(WindowSnipper).Assembly.GetType("DravoVo.SnippingWindow");
                if (type == null)
                    return false;

                ((Window)Activator.CreateInstance(type)).Show();
                return true;
            });
        }
    }
}
