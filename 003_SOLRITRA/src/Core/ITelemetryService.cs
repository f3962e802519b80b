/*
 * Records telemetry under a TelemetryKeys value, with a data value and a start date.
 */
namespace SOLRITRA.Core
{
    using SOLRITRA.Core.Common;
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public interface ITelemetryService : IDisposable
    {
        Task AddTelemetryDataAsync(TelemetryKeys key, Object dataValue, DateTimeOffset startDate, CancellationToken cancel = default(CancellationToken));
    }
}
