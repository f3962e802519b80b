/*
 * Queues PendingAction items and drains them on one long-running task scheduled on a
 * PriorityScheduler. The worker takes each item and runs its FuncTask with the token. A failed
 * item goes back in the queue with a higher Error count until maxErrors is reached, and an item
 * that failed recently is put back until errorSleep milliseconds have passed. Clear(dateTime) and
 * Remove rebuild the queue: they take a snapshot with ToArray, empty it and add back the items
 * they keep.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace DravoVo.Utils
{
    public class PendingCollections : BlockingCollection<PendingAction>
    {

        [MethodImpl(MethodImplOptions.NoInlining)] public void Clear()
        {
            while (Count > 0)
            {
                TryTake(out PendingAction aux);
            }
        }

        /// <summary>
        /// Keeps only items created strictly after dateTime, so an item whose CreationDate equals
        /// dateTime is dropped.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public void Clear(DateTimeOffset dateTime)
        {
            if (Count <= 0)
                return;
            var items = ToArray();
            // The queue is emptied before the kept items are added back, so those items keep their
            // original order.
            Clear();
            for (int i = 0; i < items.Length; i++)
                if (items[i].CreationDate > dateTime)
                    Add(items[i]);
        }

        /// <summary>
        /// Drops one queued item; the others keep their order.
        /// </summary>
        public void Remove(PendingAction pendingAction)
        {
            var items = ToArray();
            Clear();
            foreach (var item in items)
                if (item != pendingAction)
                    Add(item);
        }

        /// <summary>
        /// If the token is already cancelled, onComplete runs at once on the calling thread and no
        /// worker is started.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public void StartProcessInBackground(CancellationToken token, bool stopOnEmpty = false, int maxErrors = 5, int errorSleep = 500, ThreadPriority priority = ThreadPriority.Lowest, Action onComplete = null)
        {
            if (token.IsCancellationRequested)
            {
                var aux = onComplete;
                if (aux != null)
                    aux();
                return;
            }
            var scheduler = new PriorityScheduler("PendingCollections", priority, false);
            // Captured so that onComplete can be posted back to the caller's context; when there
            // is no context, onComplete is not called when the loop ends.
            var context = SynchronizationContext.Current;
            Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    if (token.IsCancellationRequested || (stopOnEmpty && Count <= 0))
                    {
                        if (context != null)
                            context.Post((state) => onComplete?.Invoke(), null);
                        return;
                    }
                    PendingAction pendingAction = null;
                    // Built on each pass so it closes over that pass's pendingAction. On
                    // cancellation it only puts the item back, without counting an error. Example
                    // with maxErrors 5: the fifth failure sets Error to 5, which is not below 5,
                    // so the item is logged and dropped.
                    Action<Exception> raiseError = new Action<Exception>((ex) =>
                    {
                        if (token.IsCancellationRequested)
                        {
                            Add(pendingAction);
                            return;
                        }
                        pendingAction.Error++;
                        pendingAction.LastErrorDate = DateTime.Now;
                        var log = ServiceLocator.Default.Resolve<ILogger>();
                        if (pendingAction.Error < maxErrors)
                        {
                            if (log != null)
                                log.Warn($"PendingCollections error trial {pendingAction.Error}: {ex.Message}");
                            Add(pendingAction);
                        }
                        else
                        {
                            log?.Error(ex);
                        }
                    });

                    try
                    {
                        // Cancellation leaves pendingAction null, and the next pass sees the token
                        // and exits; any other exception from Take ends the worker.
                        pendingAction = Take(token);
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception) { return; }

                    if (pendingAction == null)
                        continue;

                    try
                    {
                        Task task = null;

                        // Example: with errorSleep 500 and a last failure 200 ms ago, the item
                        // goes back to the end of the queue. If it was the only item, a 10 ms
                        // sleep keeps the loop from spinning.
                        if (pendingAction.Error > 0)
                        {
                            TimeSpan beetween = DateTime.Now - pendingAction.LastErrorDate;
                            if (beetween.TotalMilliseconds < errorSleep)
                            {
                                if (Count <= 0)
                                    Thread.Sleep(10);
                                Add(pendingAction);
                                continue;
                            }
                        }

                        task = pendingAction.FuncTask?.Invoke(token);

                        if (task != null)
                        {
                            // With stopOnEmpty the worker waits for each task, so a fault reaches
                            // the catch below. Otherwise tasks run side by side and faults arrive
                            // through the continuation.
                            if (stopOnEmpty)
                            {
                                task.Wait();
                            }
                            else
                            {
                                task.ContinueWith(new Action<Task>((t) =>
                                {
                                    raiseError(t.Exception);
                                }), TaskContinuationOptions.OnlyOnFaulted);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        raiseError(ex);
                    }
                }
            }, token, TaskCreationOptions.LongRunning, scheduler).ContinueWith((t) => { scheduler?.Dispose(); });
        }
    }
}
