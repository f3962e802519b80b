/*
 * Runs the file read on the file scheduler and retries failures after half-second pauses. It gives
 * up with null after the fifth failure, or as soon as a failure arrives after cancellation was
 * requested.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DravoVo.Utils
{    
    public partial class ClientMeetingManager : StartableModuleBase
    {
        private sealed partial class MeetingFileTransfer
        {
            public async Task<Tuple<ServerMeeting, DateTimeOffset>> GetDataFromFile(CancellationToken cancel)
            {
                int trial = 0;

                var logger = ServiceLocator.Default.Resolve<ILogger>();

                // Declared outside the loop and passed by reference, so whatever one trial leaves
                // in it carries into the next.
                Tuple<ServerMeeting, DateTimeOffset> result = null;

                for (; ; )
                {
                    try
                    {
                        // CancellationToken.None means the scheduled work itself is not cancelled
                        // by the token; cancellation reaches it only through the token passed to
                        // the inner call.
                        return await Task.Factory.StartNew(() => GetDataFromFileInner(cancel, logger, ref result), CancellationToken.None, TaskCreationOptions.LongRunning, fileScheduler);
                    }
                    catch (Exception error)
                    {
                        if (!cancel.IsCancellationRequested)
                        {
                            ++trial;

                            // Trials 1 to 4 log a warning and retry, and the fifth failure logs
                            // the error and returns null.
                            if (trial < 5)
                            {
                                logger?.Warn(string.Concat("Get file error trial ", trial.ToString(), ": ", error.Message));

                                await Task.Delay(500);
                            }
                            else
                            {
                                logger?.Error(error);
                                return null;
                            }
                        }
                        else
                        {
                            // A failure that comes after cancellation was requested returns null
                            // without logging.
                            return null;
                        }
                    }
                }
            }
        }
    }
}
