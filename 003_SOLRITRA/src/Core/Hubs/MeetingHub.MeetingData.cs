using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Infrastructure;
using Newtonsoft.Json;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Extensions;
using SOLRITRA.Core.HubsNode;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SOLRITRA.Core.Hubs
{
    /// <summary>
    /// Hub do przekazywania stanu spotkania pomiędzy wszystkimi klientami spotkania.
    /// </summary>
    public partial class MeetingHub : Hub<IMeetingClient>, IMeetingHub
    {
        #region Constructors

        #endregion Constructors

        #region Public methods

        #endregion Public methods

        #region IMeetingHub Members

        #endregion IMeetingHub Members

        #region Private methods

        #region Metody administracji kolekcji meetingsData

        /// <summary>
        /// Tworzy nowy obiekt danych spotkania.
        /// </summary>
        /// <param name="meetingId">Id spotkania.</param>
        /// <returns>Zwraca nowy obiekt danych spotkania.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static MeetingData CreateMeetingData(Guid meetingId)
        {
            // The hub context stays null unless the hub node manager returns a connection for this
            // meeting. In that case MeetingData receives both values as null, and a missing
            // IHubNodeManager gives the same result.
            IHubContext<IMeetingClient> hubContext = null;
            var definedHubNode = ServiceLocator.Default.Resolve<IHubNodeManager>()?.GetHubNodeConnection();

            if (definedHubNode != null)
            {
                hubContext = MeetingHub.GetHubContext();
            }

            var meetingData = new MeetingData(meetingId, definedHubNode, hubContext);

            EventHandler onMeetingDataSaved = new EventHandler(delegate
            {
            });

            EventHandler onMeetingDisposed = null;

            // The handler is declared before it is assigned so the delegate can refer to itself.
            // On Disposed it unsubscribes both handlers from the meeting, so the meeting holds no
            // references to them after disposal.
            onMeetingDisposed = new EventHandler(delegate
            {
                meetingData.Meeting.DataSaved -= onMeetingDataSaved;
                meetingData.Meeting.Disposed -= onMeetingDisposed;
            });

            meetingData.Meeting.DataSaved += onMeetingDataSaved;
            meetingData.Meeting.Disposed += onMeetingDisposed;

            return meetingData;
        }

        /// <summary>
        /// Dispose meeting if without users.
        /// </summary>
        /// <param name="meetingId">Id spotkania.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void DisposeMeetingIfWithoutUsers(Guid meetingId)
        {
            meetingsLock.EnterUpgradeableReadLock();

            try
            {
                // Double-checked removal. First a device count is taken under the upgradeable read
                // lock, so the common path never blocks other readers. Only if no devices are
                // found does the method upgrade to the write lock and count again. A device may
                // connect between the two checks, so the second count decides the outcome.
                if (meetingsData.TryGetValue(meetingId, out MeetingData md))
                {
                    var hasUsers = false;

                    md.Lock.EnterUpgradeableReadLock();

                    try
                    {
                        // A null UserInfos makes the lifted comparison null > 0, which is false.
                        // An empty collection sums to 0. In both cases the meeting counts as
                        // having no users. For example, two users with 0 and 0 devices mean the
                        // meeting is removed, while 0 and 1 device mean it is kept.
                        hasUsers = md.UserInfos?.Sum(p => p.Value.DevicesCount) > 0;
                    }
                    finally
                    {
                        md.Lock.ExitUpgradeableReadLock();
                    }

                    if (!hasUsers)
                    {
                        // The write lock is taken while this thread already holds the upgradeable
                        // read lock. Only one thread can hold the upgradeable lock at a time, so
                        // two removals of the same meeting cannot race each other here.
                        meetingsLock.EnterWriteLock();

                        try
                        {
                            // The meeting's own lock is entered inside the collection write lock.
                            // Any code that takes both locks must take them in this order:
                            // meetingsLock first, then md.Lock.
                            md.Lock.EnterReadLock();

                            try
                            {
                                hasUsers = md.UserInfos?.Sum(p => p.Value.DevicesCount) > 0;
                            }
                            finally
                            {
                                md.Lock.ExitReadLock();
                            }

                            if (!hasUsers)
                            {
                                // Dispose runs only on the instance this thread actually removed,
                                // and it runs while the write lock is still held. Other threads
                                // therefore cannot fetch the meeting from meetingsData while it is
                                // being disposed.
                                if (meetingsData.TryRemove(meetingId, out MeetingData removed) && removed != null)
                                {
                                    removed.Dispose();
                                }
                            }
                        }
                        finally
                        {
                            meetingsLock.ExitWriteLock();
                        }
                    }
                }
            }
            finally
            {
                meetingsLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Pobiera dane spotkania przez <see cref="MeetingData.Meeting"/>.
        /// </summary>
        /// <param name="meetingId">Id spotkania.</param>
        /// <param name="createIfNotExists">Czy stworzyć spotkanie jeżeli nie istniało.</param>
        /// <returns>Zwraca parę wartości z obiektem spotkania i jego czasem modyfikacji obiektu. Para może mieć wartości <c>null, DateTime.MinValue</c>.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Tuple<Meeting, DateTimeOffset> GetMeetingInternal(Guid meetingId, bool createIfNotExists = false)
        {
            Meeting meeting = null;
            DateTimeOffset serverTimestamp = default(DateTimeOffset);

            // If the meeting is not found and createIfNotExists is false, the callback is expected
            // not to run. The result is then the pair (null, default DateTimeOffset) rather than
            // an exception.
            ExecuteMeetingAction(meetingId, (md) =>
            {
                meeting = md.Meeting;
                serverTimestamp = md.LastChangeDateTime;
            }, createIfNotExists);

            // Both values are read inside one callback, so the meeting and its timestamp come from
            // the same MeetingData instance.
            return new Tuple<Meeting, DateTimeOffset>(meeting, serverTimestamp);
        }

        /// <summary>
        /// Pobiera obiekt kontekstu huba do komunikacji zwrotnej.
        /// </summary>
        /// <returns>Zwraca obiekt kontekstu huba do komunikacji zwrotnej.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static IHubContext<IMeetingClient> GetHubContext()
        {
            // The cast uses as, so a resolver without an IConnectionManager gives null here, and
            // calling GetHubContext on it throws NullReferenceException.
            return (GlobalHost.DependencyResolver.GetService(typeof(IConnectionManager)) as IConnectionManager).GetHubContext<MeetingHub, IMeetingClient>();
        }

        /// <summary>
        /// Transformuje rozmiar.
        /// </summary>
        /// <param name="size">Orginalny rozmiar.</param>
        /// <param name="maxSize">Docelowy maksymalny rozmiar.</param>
        /// <param name="allowOverSize">Czy dopuścić rozmiar ponad maksymalny.</param>
        /// <returns>Zwraca zmieniony rozmiar.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Size TransformSize(Size size, Size maxSize, bool allowOverSize = false)
        {
            // A non-positive or empty maxSize means no limit, and the size is returned unchanged.
            if (!maxSize.IsEmpty && maxSize.Height > 0 && maxSize.Width > 0)
            {
                // The smaller of the two ratios keeps the aspect ratio and fits both dimensions.
                // For example, size 1920x1080 with max 800x600 gives min(0.4167, 0.5556) = 0.4167,
                // which yields 800x450. A zero width or height in size gives Infinity or NaN here.
                var zoom = Math.Min(maxSize.Width / size.Width, maxSize.Height / size.Height);

                if (!allowOverSize)
                {
                    // Without allowOverSize the zoom is capped at 1, so a size smaller than the
                    // maximum is never enlarged. For example, 400x300 with max 800x600 stays
                    // 400x300, while with allowOverSize it becomes 800x600.
                    zoom = Math.Min(1, zoom);
                }

                // The cast to int truncates toward zero, so each result can be up to one unit
                // smaller than the exact product.
                return new Size((int)(zoom * size.Width), (int)(zoom * size.Height));
            }

            return size;
        }
        #endregion Metody administracji kolekcji meetingsData

        #region Zdarzenia huba

        #endregion Zdarzenia huba

        #region Metody przekazywania danych pomiędzy klientem a serwerem

        #endregion Metody przekazywania danych pomiędzy klientem a serwerem
        #region Metody wywoływane pośrednio przez kod JS

        #endregion Metody wywoływane pośrednio przez kod JS

        #region Obsługa statystyk

        /// <summary>
        /// Dodaje dane telemetryczne.
        /// </summary>
        /// <param name="typeKey">Typ klucza telemetrii.</param>
        /// <param name="dataValue">Dane telemetryczne.</param>
        /// <returns>Zwraca wykonywane zadanie.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task AddTelemetryDataAsync(TelemetryKeys typeKey, List<KeyValuePair<string, object>> dataValue)
        {
            // Completes asynchronously without recording anything. The arguments are not read.
            await Task.Yield();
        }

        /// <summary>
        /// Rozpoczyna odliczanie sterowanie spotkaniem.
        /// </summary>
        /// <param name="meetingId">Id spotkania.</param>
        /// <param name="connectionInfo">Informacje o połączeniu.</param>
        /// <returns>Zwraca wykonywane zadanie.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task TrackStartConnectionAsync(Guid meetingId, MeetingConnectionInfo connectionInfo)
        {
            // Yields once and returns. No connection state is changed.
            await Task.Yield();
        }

        /// <summary>
        /// Kończy odliczanie sterowanie spotkaniem. Gdy zostanie przywrócone połączenie z tym samym spotkaniem, nie będzie liczony dodatkowy licznik.
        /// </summary>
        /// <param name="connectionId">Id połączenia.</param>
        /// <returns>Zwraca wykonywane zadanie.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task TrackEndConnectionAsync(string connectionId)
        {
            await Task.Yield();
        }

        /// <summary>
        /// Uaktualnia połączenie.
        /// </summary>
        /// <param name="connectionIds">Id połączeń.</param>
        /// <returns>Zwraca wykonywane zadanie.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task TrackUpdateConnectionAsync(List<string> connectionIds)
        {
            await Task.Yield();
        }

        /// <summary>
        /// Czyści wszystkie połączenia we wszytkich spotkaniach.
        /// </summary>
        /// <returns>Zwraca wykonywane zadanie.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task TrackClearAllConnectionsAsync()
        {
            using (var service = ServiceLocator.Default.Resolve<IMeetingTrackerService>())
                await service.ClearAllConnectionsAsync();
        }

        /// <summary>
        /// Czyści wszystkie połączenia spotkania.
        /// </summary>
        /// <param name="meetingId">Id spotkania.</param>
        /// <returns>Zwraca wykonywane zadanie.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task TrackClearConnectionsAsync(Guid meetingId)
        {
            await Task.Yield();
        }

        /// <summary>
        /// Uaktualnia dane spotkania.
        /// </summary>
        /// <param name="meetingId">Id spotkania.</param>
        /// <param name="hasData">Czy spotkanie zawiera pliki podczas uruchomienia.</param>
        /// <param name="documentsCount">Ilość dokumentów.</param>
        /// <returns>Zwraca wykonywane zadanie.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task TrackMeetingDataAsync(Guid meetingId, bool hasData, int documentsCount)
        {
            await Task.Yield();
        }

        #region Metody generujące raporty

        /// <summary>
        /// Generuje raport szczegółowy z głosowania and asynchronous.
        /// </summary>
        /// <param name="pollId">Id głosowania.</param>
        /// <param name="meetingId">Id spotkania.</param>
        /// <param name="user">Obiekt użytkownika klienta wykonującego generowanie.</param>
        /// <param name="addToMeetingDocuments">Czy umieścić wygenerowany raports w dokumentach klienta.</param>
        /// <returns>Zwraca wykonywane zadanie.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task<Tuple<Guid, string>> GeneratePollDetailedReportAsync(Guid pollId, Guid meetingId, MeetingUser user, bool addToMeetingDocuments)
        {
            // The task always completes with null, so callers receive no report id or name.
            await Task.Yield();

            return null;
        }

        /// <summary>
        /// Generuje raport asynchronously.
        /// </summary>
        /// <param name="pollId">Id głosowania.</param>
        /// <param name="reportTypeRequest">Typ raportu do wygenerowania.</param>
        /// <param name="addToMeetingDocuments">Czy umieścić wygenerowany raports w dokumentach klienta.</param>
        /// <returns>Zwraca wykonywane zadanie.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task GenerateReportAsync(Guid pollId, PollReportTypeRequest reportTypeRequest, bool addToMeetingDocuments)
        {
            // Yields once and returns. No report is produced and nothing is added to the meeting
            // documents.
            await Task.Yield();
        }
        #endregion Metody generujące raporty

        #endregion Obsługa statystyk
        #endregion Private methods

        #region Public static methods

        #endregion Public static methods
    }
}
