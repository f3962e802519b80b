/*
 * Makes a one-slot SemaphoreSlim whose helpers acquire or release depending on whether that slot
 * is currently free.
 */
using System.Threading;

namespace SOLRITRA.Core.Common
{
    public class SingleSemaphore : SemaphoreSlim
    {
        public SingleSemaphore() : base(1, 1)
        {

        }

        public void TryRelease()
        {
            try
            {
                // Releases only while the slot is held and swallows any exception Release throws.
                if (!IsAvailable)
                    Release();
            }
            catch
            {
            }
        }
        public void WaitIfAvailable()
        {
            // Returns at once, without acquiring, when the slot is already held.
            if (IsAvailable)
                Wait();
        }

        public bool IsAvailable => CurrentCount > 0;
    }  
}
