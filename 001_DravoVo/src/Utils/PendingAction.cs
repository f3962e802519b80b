/*
 * Holds a cancellable asynchronous action with its creation time, an optional tag, an error
 * counter and the time of the last error. The class only stores these values. Running the action,
 * counting failures and updating the error date are left to callers through the public setters.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DravoVo.Utils
{
    public class PendingAction
    {
        private DateTimeOffset creationDate;
        private string tag;
        /// <summary>
        /// Only the action is fixed at construction; tag, error count and last error date stay
        /// writable.
        /// </summary>
        private readonly Func<CancellationToken, Task> funcTask;
        private int error;
        private DateTime lastErrorDate;
        public DateTimeOffset CreationDate { get => creationDate; private set => creationDate = value; }
        public string Tag { get => tag; set => tag = value; }
        public Func<CancellationToken, Task> FuncTask => funcTask;
        public int Error { get => error; set => error = value; }
        public DateTime LastErrorDate { get => lastErrorDate; set => lastErrorDate = value; }

        public PendingAction(Func<CancellationToken, Task> funcTask)
        {
            // Starts at DateTime.MinValue, so any real time compares as later until an error is
            // recorded.
            lastErrorDate = DateTime.MinValue;
            // Without a given date, the current local time with its offset is used.
            CreationDate = DateTimeOffset.Now;
            this.funcTask = funcTask;
        }

        public PendingAction(DateTimeOffset creationDate, Func<CancellationToken, Task> funcTask)
        {
            lastErrorDate = DateTime.MinValue;
            CreationDate = creationDate;
            this.funcTask = funcTask;
        }

        public PendingAction(string tag, DateTimeOffset creationDate, Func<CancellationToken, Task> funcTask)
        {
            lastErrorDate = DateTime.MinValue;
            Tag = tag;
            CreationDate = creationDate;
            this.funcTask = funcTask;
        }
    }
}
