using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using DravoVo.Utils;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The modules and the voice lists are made on the window's thread and changed on others; the
    /// windows listen to them. A context of one thread stands for the window's dispatcher.
    /// </summary>
    public class DravoVoModuleThreadTests
    {
        private class WindowContext : SynchronizationContext
        {
            private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
            public readonly Thread Thread;

            public WindowContext()
            {
                Thread = new Thread(() =>
                {
                    SetSynchronizationContext(this);
                    foreach (var action in queue.GetConsumingEnumerable())
                        action();
                }) { IsBackground = true };
                Thread.Start();
            }

            public override void Post(SendOrPostCallback d, object state) => queue.Add(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == Thread) { d(state); return; }
                var done = new ManualResetEventSlim();
                Post(s => { d(s); done.Set(); }, state);
                done.Wait();
            }
        }

        private class Module : StartableModuleBase
        {
            protected override void Start(CancellationToken token, Observable<bool> moduleStarted)
            {
                moduleStarted.Value = true;
                token.WaitHandle.WaitOne();
            }
        }

        [Fact]
        public void AModulesStartAndStopAreRaisedOnTheWindowsThreadWhichMayWaitOnTheModule()
        {
            var window = new WindowContext();
            Module module = null;
            var changes = new BlockingCollection<string>();
            var ran = false;
            window.Send(_ =>
            {
                module = new Module();
                module.PropertyChanged += (s, e) => changes.Add(e.PropertyName + (Thread.CurrentThread == window.Thread ? "" : " off the window's thread"));
                // The window's thread waits on the module's start and stop.
                ran = module.StartAndWait(CancellationToken.None).Wait(5000) && module.StopAsync().Wait(5000);
            }, null);

            Assert.True(ran);
            var raised = new List<string>();
            for (int i = 0; i < 4 && changes.TryTake(out var change, 5000); i++)
                raised.Add(change);
            Assert.Equal(new[] { "IsRunning", "IsStarted", "IsStarted", "IsRunning" }, raised);
        }

        [Fact]
        public void AVoiceListWrittenOffTheWindowsThreadChangesOnItAndTheWriterReadsItAtOnce()
        {
            var window = new WindowContext();
            ConcurrentObservableCollection<string> phrases = null;
            window.Send(_ => phrases = new ConcurrentObservableCollection<string>(), null);
            var onWindowsThread = new List<bool>();
            phrases.CollectionChanged += (s, e) => onWindowsThread.Add(Thread.CurrentThread == window.Thread);

            // The recognizer's thread adds a heard phrase; the window's thread removes it.
            phrases.Add("open the whiteboard");
            Assert.Contains("open the whiteboard", phrases);
            var count = -1;
            window.Send(_ => { phrases.Remove("open the whiteboard"); count = phrases.Count; }, null);

            Assert.Equal(0, count);
            Assert.Equal(new[] { true, true }, onWindowsThread);
        }
    }
}
