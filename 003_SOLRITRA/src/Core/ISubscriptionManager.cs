/*
 * Declares cancellable, disposable queries for a meeting's remaining quota, overall or per user,
 * and its addons.
 */
using SOLRITRA.Core.Entities;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SOLRITRA.Core
{
	public interface ISubscriptionManager : IDisposable
	{
		/// <summary>
		/// Quota values are ints, the same type as the length taken by
		/// IFileServer.CheckIsInQuotaAsync.
		/// </summary>
		Task<int> GetCurrentAvailableUserQuotaAsync(Guid meetingId, string userUniqueId, CancellationToken cancel = default);
		Task<int> GetCurrentAvailableQuotaAsync(Guid meetingId, CancellationToken cancel = default);
		Task<Addons> GetMeetingAddonsAsync(Guid meetingId, CancellationToken cancel = default);
	}
}
