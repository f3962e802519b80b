using System;
using System.Collections.Generic;

namespace DravoVo.Utils
{
    /// <summary>
    /// A value that calls the actions registered on it each time it changes.
    /// </summary>
    public class Observable<T>
    {
        private readonly List<Action<T>> actions = new List<Action<T>>();
        private T value;

        public T Value
        {
            get => value;
            set
            {
                Action<T>[] toCall;
                lock (actions)
                {
                    if (EqualityComparer<T>.Default.Equals(this.value, value))
                        return;
                    this.value = value;
                    toCall = actions.ToArray();
                }

                foreach (var action in toCall)
                    action(value);
            }
        }

        public void Register(Action<T> action)
        {
            lock (actions)
                actions.Add(action);
        }
    }
}
