// Stand-in for the task helpers of System.Runtime.WindowsRuntime, which is not served: they let 001_DravoVo await a
// WinRT IAsyncAction or IAsyncOperation<T> and turn one into a Task (AsTask), with the results, errors and
// cancellation that the operation reports. A WinRT call itself only runs on Windows.
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;

namespace System
{
    public static class WindowsRuntimeTaskExtensions
    {
        public static Task AsTask(this IAsyncAction action)
        {
            var completion = new TaskCompletionSource<bool>();
            // WinRT calls the handler at once when the action has already ended.
            action.Completed = (info, status) => Settle(completion, info, status, () => true);
            return completion.Task;
        }

        public static Task<T> AsTask<T>(this IAsyncOperation<T> operation)
        {
            var completion = new TaskCompletionSource<T>();
            operation.Completed = (info, status) => Settle(completion, info, status, info.GetResults);
            return completion.Task;
        }

        public static TaskAwaiter GetAwaiter(this IAsyncAction action) => action.AsTask().GetAwaiter();

        public static TaskAwaiter<T> GetAwaiter<T>(this IAsyncOperation<T> operation) => operation.AsTask().GetAwaiter();

        private static void Settle<T>(TaskCompletionSource<T> completion, IAsyncInfo info, AsyncStatus status, Func<T> results)
        {
            try
            {
                switch (status)
                {
                    case AsyncStatus.Completed:
                        completion.TrySetResult(results());
                        break;
                    case AsyncStatus.Canceled:
                        completion.TrySetCanceled();
                        break;
                    case AsyncStatus.Error:
                        completion.TrySetException(info.ErrorCode);
                        break;
                }
            }
            catch (Exception e)
            {
                completion.TrySetException(e);
            }
        }
    }
}
