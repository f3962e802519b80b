/*
 * Runs tasks on its own threads, all with one chosen priority and optionally STA, instead of the
 * thread pool. QueueTask adds each task to a shared blocking queue and, on its first call, starts
 * MaximumConcurrencyLevel background threads that take tasks from that queue until the live token
 * is cancelled. Inline execution is refused, so every task accepted while live runs on one of
 * these threads. Dispose cancels the token, which ends the consuming loops, then disposes the
 * token source and the queue. Five shared instances cover each ThreadPriority level.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace DravoVo.Utils
{
    public class PriorityScheduler : TaskScheduler, IDisposable
    {
        #region Members
        public static PriorityScheduler Highest;
        public static PriorityScheduler AboveNormal;
        public static PriorityScheduler Normal;
        public static PriorityScheduler BelowNormal;
        public static PriorityScheduler Lowest;
        private Thread[] _threads;
        /// <summary>
        /// Pending tasks, shared by every worker thread; each thread takes the next task as soon as
        /// it is free.
        /// </summary>
        private readonly BlockingCollection<Task> _tasks;
        private readonly CancellationToken liveToken;
        private readonly CancellationTokenSource liveCTS;
        private readonly ThreadPriority _priority;
        private readonly bool _isSta;
        private readonly int _maximumConcurrencyLevel;
        private readonly string _name;
        #endregion

        #region Properties
        public override int MaximumConcurrencyLevel
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _maximumConcurrencyLevel;
            }
        }
        #endregion

        #region Methods
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override IEnumerable<Task> GetScheduledTasks()
        {
            return _tasks;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void QueueTask(Task task)
        {
            // After cancellation the task is returned without being added, so it never runs.
            if (liveToken.IsCancellationRequested)
            {
                return;
            }
            _tasks.Add(task);
            // Threads are created on the first queued task, so a scheduler that never receives
            // work starts none.
            if (_threads == null)
            {
                _threads = new Thread[_maximumConcurrencyLevel];
                for (int i = 0; i < _threads.Length; i++)
                {
                    _threads[i] = new Thread(() =>
                    {
                        try
                        {
                            // Blocks while the queue is empty; cancelling liveToken makes the
                            // enumeration throw, and the empty catch lets the thread end quietly.
                            foreach (Task current in _tasks.GetConsumingEnumerable(liveToken))
                            {
                                TryExecuteTask(current);
                            }
                        }
                        catch
                        {
                        }
                    })
                    {
                        // i is read as each thread is built, so on an eight-core machine Normal's
                        // threads are named "DefaultNormal: 0" through "DefaultNormal: 7".
                        Name = string.Format("{0}: {1}", _name, i),
                        Priority = _priority
                    };
                    _threads[i].IsBackground = true;
                    if (_isSta)
                    {
                        // Must come before Start, because a running thread's apartment state
                        // cannot be changed.
                        _threads[i].SetApartmentState(ApartmentState.STA);
                    }
                    _threads[i].Start();
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            // Refusing inline execution keeps tasks off the calling thread, so waiting on a task
            // never runs it at the caller's priority.
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            CancellationToken cancellationToken = liveToken;
            // Once the token has been cancelled, a repeat call returns here without disposing the
            // source and queue again.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            if (liveCTS != null)
            {
                Extensions.TryCancel(liveCTS);
            }
            CancellationTokenSource cancellationTokenSource = liveCTS;
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Dispose();
            }
            BlockingCollection<Task> blockingCollection = _tasks;
            if (blockingCollection != null)
            {
                blockingCollection.Dispose();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static PriorityScheduler()
        {
            Highest = new PriorityScheduler("DefaultHighest", ThreadPriority.Highest, false);
            AboveNormal = new PriorityScheduler("DefaultAboveNormal", ThreadPriority.AboveNormal, false);
            Normal = new PriorityScheduler("DefaultNormal", ThreadPriority.Normal, false);
            BelowNormal = new PriorityScheduler("DefaultBelowNormal", ThreadPriority.BelowNormal, false);
            Lowest = new PriorityScheduler("DefaultLowest", ThreadPriority.Lowest, false);
        }
        #endregion

        #region Constructors
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PriorityScheduler(string name, ThreadPriority priority, bool isSTA = false)
        {
            _tasks = new BlockingCollection<Task>();
            liveCTS = new CancellationTokenSource();
            liveToken = liveCTS.Token;
            _name = name;
            _priority = priority;
            _isSta = isSTA;
            // One worker per processor, and never fewer than one.
            _maximumConcurrencyLevel = Math.Max(1, Environment.ProcessorCount);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PriorityScheduler(string name, ThreadPriority priority, int maximumConcurrencyLevel, bool isSTA = false) : this(name, priority, isSTA)
        {
            _name = name;
            _priority = priority;
            _isSta = isSTA;
            _maximumConcurrencyLevel = maximumConcurrencyLevel;
        }
        #endregion
    }
}
