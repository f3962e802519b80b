/*
 * Answers UDP discovery probes on port 8036. A background task binds a UdpClient on all local
 * addresses, and whenever a datagram equal to the ASCII text GetServiceUrl arrives, it replies to
 * the sender with the result of NetworkUtils.GetLocalIp as ASCII bytes. TryStart resolves as soon
 * as the socket is bound or has failed. Stop and Dispose cancel the shared
 * CancellationTokenSource, whose registered callback disposes the socket and so ends the loop.
 */
using SOLRITRA.Core;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using System.Net.NetworkInformation;
using SOLRITRA.Core.Extensions;

/*****************************************************************************
 * AutoDiscoveryServer
 *****************************************************************************/

namespace SOLRITRA.LocalServer.Services
{
    /// <summary>
    /// AutoDiscoveryServer
    /// </summary>
    public class AutoDiscoveryServer : IDisposable
    {
        /// <summary>
        /// AutoDiscoveryPort
        /// </summary>
        public const int AutoDiscoveryPort = 8036;

        /// <summary>
        /// Set only by Dispose; once true, TryStart returns false without binding anything.
        /// </summary>
        private bool isDisposed;
        private CancellationTokenSource cts;

        /// <summary>
        /// TryStart
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<bool> TryStart()
        {
            if (isDisposed)
                return false;

            // An earlier listener is cancelled and its token source replaced first, so its
            // callback closes the old socket before a new one binds the same port.
            cts?.TryCancel();
            cts?.Dispose();
            cts = new CancellationTokenSource();

            // Bridges the background loop to the awaiting caller: true once the port is bound,
            // false on cancellation or any exception, whichever is set first.
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            var cancelToken = cts.Token;

            _ = Task.Run(() =>
            {
                UdpClient udpServer = null;

                try
                {
                    IPEndPoint localEp = new IPEndPoint(IPAddress.Any, AutoDiscoveryPort);
                    // Each Receive overwrites this with the sender's address, which the reply then
                    // targets.
                    IPEndPoint groupEndPoint = new IPEndPoint(IPAddress.Any, 0);
                    byte[] queryData = Encoding.ASCII.GetBytes("GetServiceUrl");
                    udpServer = new UdpClient(localEp);
                    // Receive blocks, so disposing the socket in this callback is what stops the
                    // loop; the disposal makes Receive throw into the catch below.
                    cancelToken.Register(() =>
                    {
                        tcs.TrySetResult(false);

                        if (udpServer != null)
                        {
                            udpServer.Dispose();
                            udpServer = null;
                        }
                    });

                    tcs.TrySetResult(true);

                    while (!cancelToken.IsCancellationRequested)
                    {
                        // Only an exact byte match is answered; any other datagram is ignored and
                        // the loop waits again.
                        if (Enumerable.SequenceEqual(udpServer.Receive(ref groupEndPoint), queryData))
                        {
                            byte[] replyData = Encoding.ASCII.GetBytes(NetworkUtils.GetLocalIp());
                            udpServer.Send(replyData, replyData.Length, groupEndPoint);
                        }
                    }
                }
                catch
                {
                    tcs.TrySetResult(false);

                    if (udpServer != null)
                    {
                        udpServer.Dispose();
                        udpServer = null;
                    }
                }
            });

            // The caller resumes once binding has succeeded or failed, not when listening ends.
            var result = await tcs.Task.ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Stop
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stop()
        {
            // Cancelling runs the registered callback that closes the socket; the field is cleared
            // so a later TryStart starts fresh.
            cts?.TryCancel();

            cts?.Dispose();
            cts = null;
        }

        /// <summary>
        /// Dispose
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // The flag is set before stopping, so no later TryStart can restart the listener.
            isDisposed = true;
            Stop();
        }
    }
}
