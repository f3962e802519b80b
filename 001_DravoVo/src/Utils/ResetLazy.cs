using System;
using System.Threading;

namespace DravoVo.Utils
{
    /// <summary>
    /// A lazy value that Reset drops, so that the next read of Value creates a new one.
    /// </summary>
    public class ResetLazy<T> : IResetLazy
    {
        private readonly Func<T> valueFactory;
        private readonly LazyThreadSafetyMode mode;
        private Lazy<T> lazy;

        public ResetLazy(Func<T> valueFactory, LazyThreadSafetyMode mode = LazyThreadSafetyMode.ExecutionAndPublication, Type declaringType = null)
        {
            this.valueFactory = valueFactory;
            this.mode = mode;
            DeclaringType = declaringType ?? typeof(T);
            lazy = new Lazy<T>(valueFactory, mode);
        }

        public T Value => lazy.Value;

        public bool IsValueCreated => lazy.IsValueCreated;

        public Type DeclaringType { get; }

        public void Reset()
        {
            lazy = new Lazy<T>(valueFactory, mode);
        }

        public void Load()
        {
            var value = Value;
        }
    }
}
