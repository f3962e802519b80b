using System;
using System.Windows;

namespace SOLRITRA.Core.Extensions
{
    public static class WPFControlExtensions
    {
        /// <summary>
        /// Calls a delegate without throwing an exception in case the Dispatcher has been aborted.
        /// </summary>
        /// <param name="element"></param>
        /// <param name="callback"></param>
        /// <returns></returns>
        public static bool TryDispatcherInvoke(this FrameworkElement element, Action callback)
        {
            var success = false;
            try
            {
                // Skips dispatchers that are shutting down, since invoking on them would fail.
                if (element != null && element.Dispatcher?.HasShutdownStarted == false)
                {
                    element.Dispatcher.Invoke(() =>
                    {
                        callback?.Invoke();
                        success = true;
                    });
                }
            }
            catch { }

            return success;
        }
    }
}
