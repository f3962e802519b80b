/*
 * Helpers for cancellation sources and tasks: they check disposal through a non-public property,
 * cancel without throwing, observe a fire-and-forget task's fault, and await a task with a time
 * limit. TryCancel checks IsDisposed before calling Cancel.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SOLRITRA.Core.Extensions
{
    public static class TaskExtensions
    {
        public static bool IsDisposed(this CancellationTokenSource cts)
        {
            if (cts == null)
            {
                return true;
            }

            // Reads the non-public instance property by reflection; if the runtime's type lacks
            // it, disposal is reported as false.
            var propertyInfo = cts.GetType()
                                  .GetProperty("IsDisposed", System.Reflection.BindingFlags.NonPublic |
                                                             System.Reflection.BindingFlags.Instance);

            if (propertyInfo != null)
            {
                return (bool)propertyInfo.GetValue(cts);
            }

            return false;
        }

        public static bool TryCancel(this CancellationTokenSource cts)
        {
            try
            {
                // An already cancelled source counts as success, and a disposed one returns false
                // before Cancel. A null source throws inside the try, and any exception from
                // Cancel, including one from a registered callback, is caught, so both yield
                // false.
                if (!cts.IsCancellationRequested)
                {
                    if (cts.IsDisposed())
                    {
                        return false;
                    }

                    cts.Cancel();
                }

                return true;
            }
            catch
            {
                return false;
            }
        }


        public static void Forget(this Task task, Action<Exception> onException = null)
        {
            task.ContinueWith(ct =>
            {
                // The continuation runs on success, fault or cancellation, but only a fault has a
                // non-null Exception, which is passed to the optional handler as an
                // AggregateException.
                if (ct.Exception == null)
                {
                    return;
                }

                var forgetExceptionAction = onException;
                forgetExceptionAction?.Invoke(ct.Exception);
            })
            .ConfigureAwait(false);
        }

        /// <summary>
        /// Awaits the task, failing when it does not complete within the timeout.
        /// </summary>
        /// <param name="task">The task.</param>
        /// <param name="timeout">The timeout.</param>
        /// <exception cref="TimeoutException"></exception>
        public static async Task TimeoutAfter(this Task task, TimeSpan timeout)
        {
            using (var timeoutCancellationTokenSource = new CancellationTokenSource())
            {
                // If the task finishes first, the delay is cancelled and the task is awaited so
                // its exception surfaces. Otherwise TimeoutException is thrown while the task
                // keeps running.
                var completedTask = await Task.WhenAny(task, Task.Delay(timeout, timeoutCancellationTokenSource.Token));
                if (completedTask == task)
                {
                    timeoutCancellationTokenSource.Cancel();
                    await task;
                }
                else
                {
                    throw new TimeoutException();
                }
            }
        }
    }
}
