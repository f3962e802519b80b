/*
 * Answers subscription queries with fixed values and no lookup, whatever meeting, user or
 * cancellation token is passed: the meeting quota is int.MaxValue, the per-user quota is 100 and
 * addons are null. Construction and disposal hold no resources.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SOLRITRA.Core;
using SOLRITRA.Core.Logger;
using SOLRITRA.Core.Entities;

namespace SOLRITRA.LocalServer.Services
{
    public class SubscriptionManager : ISubscriptionManager, IDisposable
    {
        public SubscriptionManager()
        {
        }

        public void Dispose()
        {
        }

        public Task<int> GetCurrentAvailableQuotaAsync(Guid meetingId, CancellationToken cancel = new CancellationToken())
        {
            return Task.FromResult(int.MaxValue);
        }

        public Task<int> GetCurrentAvailableUserQuotaAsync(Guid meetingId, string userId, CancellationToken cancel = new CancellationToken())
        {
            return Task.FromResult(100);
        }

        public Task<Addons> GetMeetingAddonsAsync(Guid meetingId, CancellationToken cancel = new CancellationToken())
        {
            // Callers get a null Addons rather than an empty object and must handle null.
            return Task.FromResult<Addons>(null);
        }
    }
}
