/*
 * A one-permit SemaphoreSlim. TryRelease frees the permit only when it is taken and swallows any
 * exception, and WaitIfAvailable waits only while the permit is free.
 */
using System.Threading;

namespace DravoVo.Utils
{
    public class SingleSemaphore : SemaphoreSlim
    {
        public SingleSemaphore() : base(1, 1) {}

        public void TryRelease()
        {
            try
            {
                if (!IsAvailable) Release();
            }
            catch
            {
            }
        }

        public void WaitIfAvailable() {
            if (IsAvailable) {
                Wait();
            }
        }

        public bool IsAvailable => CurrentCount > 0;
    }
}
