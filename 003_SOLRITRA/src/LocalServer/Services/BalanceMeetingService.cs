/*
 * Implements IBalanceMeetingService with fixed results: clearing a meeting server completes at
 * once, and both lookups return an empty string without any work, so no server address ever comes
 * from it. The cancellation tokens are accepted but never read, and Dispose has nothing to
 * release.
 */
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Http;
using Newtonsoft.Json;
using NLog;
using SOLRITRA.Core;
using SOLRITRA.Core.Common;
using System;
using System.Collections.Concurrent;
using System.Data.SQLite;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Web.Http;
using System.Windows;
using System.Windows.Threading;
using SOLRITRA.LocalServer.Services;

/*****************************************************************************
 * BalanceMeetingService
 *****************************************************************************/

namespace SOLRITRA.LocalServer.Services
{
    /// <summary>
    /// BalanceMeetingService
    /// </summary>
    public class BalanceMeetingService : IBalanceMeetingService, IDisposable
    {
        #region Methods

        /// <summary>
        /// ClearMeetingServerAsync
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Task ClearMeetingServerAsync(
            Guid meetingId,
            CancellationToken cancel = default(CancellationToken))
        {
            // Returns an already completed task, so awaiting it never waits and never throws,
            // whatever meetingId is.
            return Task.CompletedTask;
        }

        /// <summary>
        /// GetMeetingServerAsync
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Task<string> GetMeetingServerAsync(
            Guid meetingId,
            CancellationToken cancel = default(CancellationToken))
        {
            // Every meetingId, including Guid.Empty, yields string.Empty as a completed result,
            // and cancel is not checked, so even an already cancelled token gives this result
            // rather than a cancelled task.
            return Task.FromResult<string>(string.Empty);
        }

        /// <summary>
        /// GetUnloadedChatServerAsync
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Task<string> GetUnloadedChatServerAsync(CancellationToken cancel = default(CancellationToken))
        {
            // Gives the same completed empty-string result as GetMeetingServerAsync, and no
            // argument can change it.
            return Task.FromResult<string>(string.Empty);
        }

        /// <summary>
        /// Dispose
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
        }

        #endregion
    }
}
