using System;
using System.Threading;
using System.Threading.Tasks;

namespace DravoVo.Utils
{
    /// <summary>
    /// Runs an action every period until the token is cancelled; with runNow the first run is at
    /// once, else after one period.
    /// </summary>
    public static class PeriodicTask
    {
        public static async Task Run(Action action, TimeSpan period, CancellationToken token, bool runNow = false)
        {
            if (!runNow)
                await Extensions.TryDelay(period, token).ConfigureAwait(false);

            while (!token.IsCancellationRequested)
            {
                action();
                await Extensions.TryDelay(period, token).ConfigureAwait(false);
            }
        }
    }
}
