using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;
using Messenger = DravoVo.Utils.Messenger;

namespace Program.Tests
{
    public class DravoVoMessengerTests
    {
        [Fact]
        public void NotifyRunsTheActionsRegisteredUnderTheNameUntilTheOwnerUnregisters()
        {
            var owner = new object();
            var name = "Test" + Guid.NewGuid();
            var received = new List<string>();
            Messenger.Default.RegisterAction(owner, name, new Action<string, int>((text, count) => received.Add(text + count)));
            Messenger.Default.RegisterAction(owner, "Other" + name, new Action(() => received.Add("other")));

            Messenger.Default.Notify(name, "a", 1);
            Messenger.Default.Notify(name, "b");
            Messenger.Default.UnregisterAction(owner);
            Messenger.Default.Notify(name, "c", 3);

            Assert.Equal(new[] { "a1", "b0" }, received);
        }

        [Fact]
        public async Task NotifyAsyncCompletesWhenTheTasksTheActionsReturnComplete()
        {
            var name = "Test" + Guid.NewGuid();
            var gate = new TaskCompletionSource<bool>();
            Messenger.Default.Register(this, new Func<Task>(() => gate.Task), name);

            var notified = Messenger.Default.NotifyAsync(name);
            Assert.False(notified.IsCompleted);
            gate.SetResult(true);
            await notified;
            Messenger.Default.UnregisterAction(this);
        }
    }
}
