/*
 * Implements ITelemetryService without recording anything: AddTelemetryDataAsync discards its key,
 * value and start date and returns a completed task, and Dispose has nothing to release.
 */
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using NLog;
using SOLRITRA.Core;
using System;
using System.Collections.Concurrent;
using System.Data.SQLite;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Web.Http;
using SOLRITRA.Core.Common;
using Microsoft.AspNet.SignalR.Client.Http;

/*****************************************************************************
 * TelemetryService
 *****************************************************************************/

namespace SOLRITRA.LocalServer.Services
{
    public class TelemetryService : ITelemetryService, IDisposable
    {
        #region Methods

        /// <summary>
        /// AddTelemetryData
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Task AddTelemetryDataAsync(
            TelemetryKeys key,
            object dataValue,
            DateTimeOffset startDate,
            CancellationToken cancel = default(CancellationToken))
        {
            // Nothing is stored or sent, and cancel is not checked, so a null dataValue or an
            // already cancelled token still yields a successful completed task.
            return Task.CompletedTask;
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
