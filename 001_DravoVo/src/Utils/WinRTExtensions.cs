using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Media.SpeechRecognition;
using Windows.Media.SpeechSynthesis;
using Windows.Storage.Streams;

namespace DravoVo.Utils
{
    /// <summary>
    /// Extension methods for WinRT compatibility
    /// </summary>
    public static class WinRTExtensions
    {
        // ---- WINDOWS INTEROP ---- //

        /// <summary>
        /// Synchronously waits for a WinRT async operation to finish
        /// </summary>
        /// <remarks>
        /// Stops waiting and cancels the operation when the cancellation token is triggered
        /// </remarks>
        /// <typeparam name="T">The return type</typeparam>
        /// <param name="op">The IAsyncOperation</param>
        /// <param name="token">The token to cancel waiting</param>
        /// <returns>The complete operation result</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static T WaitResult<T>(this Windows.Foundation.IAsyncOperation<T> op, CancellationToken token = default)
        {
            var are = new AutoResetEvent(false);

            // Assigning Completed replaces any handler already set on the operation; it is not an
            // event subscription, so only one waiter can use a given operation.
            op.Completed = (s, e) =>
            {
                // Completed fires once per terminal status, so only Completed, Canceled or Error
                // release the wait; Started is filtered as a guard.
                if (e != Windows.Foundation.AsyncStatus.Started)
                    are.Set();
            };

            // Cancel is requested only while the operation is still running; calling it after a
            // terminal status has nothing to stop.
            token.Register(() =>
            {
                if (op.Status == Windows.Foundation.AsyncStatus.Started)
                    op.Cancel();
            });

            are.WaitOne();

            // Unlike the asynchronous version, this method has no registration that sets the
            // event, so after cancellation it still blocks until the operation itself reports
            // Canceled, Completed or Error.
            if (token.IsCancellationRequested)
                return default;

            // Reached only when no cancellation was requested, so GetResults reads a finished
            // operation; an Error status makes it throw the stored failure.
            return op.GetResults();
        }

        /// <summary>
        /// Asynchronously waits for a WinRT async operation to finish
        /// </summary>
        /// <remarks>
        /// Stops waiting and cancels the operation when the cancellation token is triggered
        /// </remarks>
        /// <typeparam name="T">The return type</typeparam>
        /// <param name="op">The IAsyncOperation</param>
        /// <param name="token">The token to cancel waiting</param>
        /// <returns>The complete operation result</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static async Task<T> WaitResultAsync<T>(this Windows.Foundation.IAsyncOperation<T> op, CancellationToken token = default)
        {
            var tcs = new TaskCompletionSource<bool>();

            op.Completed = (s, e) =>
            {
                if (e != Windows.Foundation.AsyncStatus.Started)
                    tcs.TrySetResult(true);
            };

            token.Register(() =>
            {
                if (op.Status == Windows.Foundation.AsyncStatus.Started)
                    op.Cancel();
            });

            // This second registration releases the await even when the operation ignores Cancel,
            // so a cancelled caller never waits for the operation to report its own end.
            token.Register(() => tcs.TrySetResult(false));

            await tcs.Task;

            // A token cancelled after the operation finished still makes this return default,
            // discarding a result that was already produced.
            if (token.IsCancellationRequested)
                return default;

            // GetResults runs only when the token was never cancelled, so any failure stored by
            // the operation surfaces here as an exception from the await.
            return op.GetResults();
        }

        /// <summary>
        /// Synchronously waits for a WinRT async action to finish
        /// </summary>
        /// <remarks>
        /// Stops waiting and cancels the operation when the cancellation token is triggered
        /// </remarks>
        /// <param name="op">The IAsyncAction</param>
        /// <param name="token">The token to cancel waiting</param>
        /// <returns>true if completed successfully, otherwise returns false</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool WaitAction(this Windows.Foundation.IAsyncAction op, CancellationToken token = default)
        {
            bool result = false;
            var are = new AutoResetEvent(false);

            op.Completed = (s, e) =>
            {
                if (e != Windows.Foundation.AsyncStatus.Started)
                {
                    // Only Completed counts as success; Canceled and Error both leave the result
                    // false.
                    result = e == Windows.Foundation.AsyncStatus.Completed;
                    are.Set();
                }
            };

            token.Register(() =>
            {
                if (op.Status == Windows.Foundation.AsyncStatus.Started)
                    op.Cancel();
            });

            // Blocks the calling thread until a terminal status arrives, so calling this on a
            // thread the operation needs in order to finish would never return.
            are.WaitOne();

            // Cancellation wins even when the action completed, so a true result is only returned
            // for an uncancelled token.
            if (token.IsCancellationRequested)
                return false;

            return result;
        }

        /// <summary>
        /// Asynchronously waits for a WinRT async action to finish
        /// </summary>
        /// <remarks>
        /// Stops waiting and cancels the operation when the cancellation token is triggered
        /// </remarks>
        /// <param name="op">The IAsyncAction</param>
        /// <param name="token">The token to cancel waiting</param>
        /// <returns>true if completed successfully, otherwise returns false</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static async Task<bool> WaitActionAsync(this Windows.Foundation.IAsyncAction op, CancellationToken token = default)
        {
            bool result = false;
            var tcs = new TaskCompletionSource<bool>();

            op.Completed = (s, e) =>
            {
                if (e != Windows.Foundation.AsyncStatus.Started)
                {
                    result = e == Windows.Foundation.AsyncStatus.Completed;
                    tcs.TrySetResult(true);
                }
            };

            token.Register(() =>
            {
                if (op.Status == Windows.Foundation.AsyncStatus.Started)
                    op.Cancel();
            });

            // Releases the await at once on cancellation; the result stays false because the
            // Completed handler may never run.
            token.Register(() => tcs.TrySetResult(false));

            // ConfigureAwait(false) lets the rest of this method run on any thread rather than the
            // captured context.
            await tcs.Task.ConfigureAwait(false);

            if (token.IsCancellationRequested)
                return false;

            return result;
        }

        /// <summary>
        /// Returns the contents of a SpeechSynthesisStream as a new Byte array
        /// </summary>
        /// <param name="speechStream">The source stream</param>
        /// <returns>A new Byte array of the same size as the source data</returns>
        public static byte[] ToArray(this SpeechSynthesisStream speechStream)
        {
            // Size is read before the using block disposes the stream, and the cast to int limits
            // the copy to streams shorter than 2 GB.
            var streamSize = speechStream.Size;

            var buffer = new byte[(int)streamSize];

            // The stream is owned and disposed by this method, so the caller must not use it after
            // the call.
            using (speechStream)
            {
                using (var reader = new DataReader(speechStream.GetInputStreamAt(0)))
                {
                    // Loads the whole stream in one request; a 48,000 byte stream asks for exactly
                    // 48,000 bytes so ReadBytes fills the buffer completely.
                    reader.LoadAsync((uint)streamSize).WaitResult();
                    reader.ReadBytes(buffer);
                }
            }

            return buffer;
        }

        /// <summary>
        /// Start or resume recognition, as required
        /// </summary>
        /// <remarks>
        /// Handles handling exceptions from OS API's
        /// </remarks>
        /// <returns>true if successful, otherwise returns false</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool StartContinuousRecognitionSession(this SpeechRecognizer speechRecognizer, CancellationToken token = default)
        {
            // Any exception from the recognizer is swallowed and reported as false.
            try
            {
                // A paused session is resumed synchronously, so the token is not used on this
                // path.
                if (speechRecognizer.State == SpeechRecognizerState.Paused)
                {
                    speechRecognizer.ContinuousRecognitionSession.Resume();
                    return true;
                }
                else if (speechRecognizer.State != SpeechRecognizerState.Idle)
                    return true;
                else if (speechRecognizer.State == SpeechRecognizerState.Idle)
                    return speechRecognizer.ContinuousRecognitionSession.StartAsync().WaitAction(token);
            }
            catch
            { }

            return false;
        }

        /// <summary>
        /// Start or resume recognition, as required
        /// </summary>
        /// <remarks>
        /// Handles handling exceptions from OS API's
        /// </remarks>
        /// <returns>true if successful, otherwise returns false</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static async Task<bool> StartContinuousRecognitionSessionAsync(this SpeechRecognizer speechRecognizer, CancellationToken token = default)
        {
            try
            {
                if (speechRecognizer.State == SpeechRecognizerState.Paused)
                {
                    speechRecognizer.ContinuousRecognitionSession.Resume();
                    return true;
                }
                else if (speechRecognizer.State != SpeechRecognizerState.Idle)
                    return true;
                else if (speechRecognizer.State == SpeechRecognizerState.Idle)
                    return await speechRecognizer.ContinuousRecognitionSession.StartAsync().WaitActionAsync(token).ConfigureAwait(false);
            }
            catch
            { }

            return false;
        }

        /// <summary>
        /// Pause recognition, but don't clear recognized text
        /// </summary>
        /// <returns>true if successful, otherwise returns false</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool PauseContinuousRecognitionSession(this SpeechRecognizer speechRecognizer, CancellationToken token = default)
        {
            try
            {
                // Only a running session is paused; Idle falls through to false because there is
                // nothing to pause.
                if (speechRecognizer.State != SpeechRecognizerState.Paused && speechRecognizer.State != SpeechRecognizerState.Idle)
                    return speechRecognizer.ContinuousRecognitionSession.PauseAsync().WaitAction(token);
                else if (speechRecognizer.State == SpeechRecognizerState.Paused)
                    return true;
            }
            catch
            { }

            return false;
        }

        /// <summary>
        /// Pause recognition, but don't clear recognized text
        /// </summary>
        /// <returns>true if successful, otherwise returns false</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static async Task<bool> PauseContinuousRecognitionSessionAsync(this SpeechRecognizer speechRecognizer, CancellationToken token = default)
        {
            try
            {
                if (speechRecognizer.State != SpeechRecognizerState.Paused && speechRecognizer.State != SpeechRecognizerState.Idle)
                    return await speechRecognizer.ContinuousRecognitionSession.PauseAsync().WaitActionAsync(token).ConfigureAwait(false);
                else if (speechRecognizer.State == SpeechRecognizerState.Paused)
                    return true;
            }
            catch
            { }

            return false;
        }

        /// <summary>
        /// Stop recognition, but don't clear recognized text
        /// </summary>
        /// <returns>true if successful, otherwise returns false</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool StopContinuousRecognitionSession(this SpeechRecognizer speechRecognizer, CancellationToken token = default)
        {
            try
            {
                // Stopping an idle recognizer returns false, so a false result does not always
                // mean the stop failed.
                if (speechRecognizer.State != SpeechRecognizerState.Idle)
                    return speechRecognizer.ContinuousRecognitionSession.StopAsync().WaitAction(token);
            }
            catch
            { }

            return false;
        }

        /// <summary>
        /// Stop recognition, but don't clear recognized text
        /// </summary>
        /// <returns>true if successful, otherwise returns false</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static async Task<bool> StopContinuousRecognitionSessionAsync(this SpeechRecognizer speechRecognizer, CancellationToken token = default)
        {
            try
            {
                if (speechRecognizer.State != SpeechRecognizerState.Idle)
                    return await speechRecognizer.ContinuousRecognitionSession.StopAsync().WaitActionAsync(token).ConfigureAwait(false);
            }
            catch
            { }

            return false;
        }

        /// <summary>
        /// Cancel stop recognition and clear all recognized text
        /// </summary>
        /// <returns>true if successful, otherwise returns false</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool CancelContinuousRecognitionSession(this SpeechRecognizer speechRecognizer, CancellationToken token = default)
        {
            try
            {
                // Cancelling an idle recognizer returns false, as with stopping.
                if (speechRecognizer.State != SpeechRecognizerState.Idle)
                    return speechRecognizer.ContinuousRecognitionSession.CancelAsync().WaitAction(token);
            }
            catch
            { }

            return false;
        }

        /// <summary>
        /// Cancel stop recognition and clear all recognized text
        /// </summary>
        /// <returns>true if successful, otherwise returns false</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static async Task<bool> CancelContinuousRecognitionSessionAsync(this SpeechRecognizer speechRecognizer, CancellationToken token = default)
        {
            try
            {
                if (speechRecognizer.State != SpeechRecognizerState.Idle)
                    return await speechRecognizer.ContinuousRecognitionSession.CancelAsync().WaitActionAsync(token).ConfigureAwait(false);
            }
            catch
            { }

            return false;
        }
    }
}
