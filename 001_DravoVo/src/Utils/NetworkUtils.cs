using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace DravoVo.Utils
{
    /// <summary>
    /// This machine's address on the network and whether a server can be reached.
    /// </summary>
    public static class NetworkUtils
    {
        /// <summary>
        /// The local address others reach this machine at, as SOLRITRA Core gives it.
        /// </summary>
        public static string GetLocalIp() => SOLRITRA.Core.NetworkUtils.GetLocalIp();

        /// <summary>
        /// Asks the address and waits at most five seconds. With anyAnswer, any answer of the server
        /// counts (it can be reached); without it, only a successful one does (it serves).
        /// </summary>
        public static bool TryCheckInternetAvailability(string url, bool anyAnswer)
        {
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
                using (var response = client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                    return anyAnswer || response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The meeting dialog's search (ConnectToMeetingWindow's FindButton_Click): probes the hosts
        /// {subnet}{first} to {subnet}255 on port, one at a time, and returns the index of the first
        /// that accepts a connection, or -1 when none does or the search is cancelled. progress gets
        /// the percent of the subnet covered each time it changes: index 128 gives
        /// (int)(128/255.0*100) = 50.
        /// </summary>
        public static int FindHub(string subnet, int first, int port, Action<int> progress, CancellationToken cancel)
        {
            int lastPerc = 0;
            for (int index = first; index <= 255; index++)
            {
                if (cancel.IsCancellationRequested)
                    return -1;

                int perc = (int)(index / 255.0 * 100);
                if (perc != lastPerc)
                {
                    lastPerc = perc;
                    progress?.Invoke(perc);
                }

                // Blocks on each probe, so hosts are checked one at a time.
                if (WaitHubDiscovery(cancel, IPAddress.Parse(subnet + index.ToString()), port).Result)
                    return index;
            }
            return -1;
        }

        /// <summary>
        /// Probes whether the hub accepts a TCP connection within 100 ms, or sooner if the caller's
        /// token is cancelled. Any failure, including timeout, gives false rather than an
        /// exception.
        /// </summary>
        public static async Task<bool> WaitHubDiscovery(CancellationToken token, IPAddress hubIP, int hubPort)
        {
            if (token.IsCancellationRequested)
                return false;

            TcpClient socket = null;
            var cts = new CancellationTokenSource();
            try
            {
                socket = new TcpClient(AddressFamily.InterNetwork);
                cts.CancelAfter(TimeSpan.FromMilliseconds(100));
                // The callback reads cts through the captured variable, so once the finally block
                // sets it to null, a late cancellation does nothing.
                token.Register(() => cts?.TryCancel());
                await socket.ConnectAsync(hubIP, hubPort)
                    .WithCancellation(cts.Token);
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                cts?.TryCancel();
                cts?.Dispose();
                cts = null;
                socket?.Dispose();
                socket = null;
            }
        }
    }
}
