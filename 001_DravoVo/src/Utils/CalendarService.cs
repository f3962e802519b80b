/*
 * Contract for calendar backends that asynchronously return a list of planned meetings, and an
 * enum naming the backend types.
 */
namespace DravoVo.Utils
{
    using System.Collections.Generic;
    using System.Net.Security;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Threading.Tasks;

    public interface ICalendarService
    {
        /// <summary>
        /// The token defaults to none, so callers may leave it out.
        /// </summary>
        Task<IList<PlannedMeeting>> GetMeetingListAsync(CancellationToken cancel = default(CancellationToken));
    }

    public enum CalendarServiceType { Microsoft_Exchange, SOLRITRA_Enterprise }
}
