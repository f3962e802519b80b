/*
 * Reads today's room appointments from an Exchange server and converts them into the app's own
 * meeting model. The constructor only stores connection settings. Each call to GetMeetingListAsync
 * builds its own ServiceManager, initializes it, then connects and queries on a thread-pool
 * thread. It then projects every returned appointment into a PlannedMeeting.
 */
using Remago.SOLRITRA.EWS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Security.Policy;

namespace DravoVo.Utils
{
    public class ExchangeCalendarService : ICalendarService
    {
        private readonly ExchangeConnectionMode connectionMode;
        private readonly Microsoft.Exchange.WebServices.Data.ExchangeVersion exchangeVersion;
        private readonly string userPassword;
        private readonly string userName;
        private readonly string serverUrl;
        private readonly string domainName;
        private readonly string exchangeUserName;

        public ExchangeConnectionMode ConnectionMode => connectionMode;
        public Microsoft.Exchange.WebServices.Data.ExchangeVersion ExchangeVersion => exchangeVersion;
        public string UserPassword => userPassword;
        public string UserName => userName;
        public string ServerUrl => serverUrl;
        public string DomainName => domainName;
        public string ExchangeUserName => exchangeUserName;

        /// <summary>
        /// Keeps every argument exactly as passed without checking it; no connection is made until
        /// GetMeetingListAsync runs.
        /// </summary>
        public ExchangeCalendarService(string serverUrl, string domainName, string exchangeUserName, string userName,
            string userPassword, Microsoft.Exchange.WebServices.Data.ExchangeVersion exchangeVersion, ExchangeConnectionMode connectionMode)
        {
            this.serverUrl = serverUrl;
            this.domainName = domainName;
            this.userName = userName;
            this.userPassword = userPassword;
            this.connectionMode = connectionMode;
            this.exchangeVersion = exchangeVersion;
            this.exchangeUserName = exchangeUserName;
        }

        public async Task<IList<PlannedMeeting>> GetMeetingListAsync(CancellationToken cancel = default)
        {
            // The using declaration disposes the manager when the method exits, so no session is
            // shared between calls.
            using var exchangeService = new ServiceManager();

            // Initialize is called before SetConnection below, with the machine's local time zone.
            exchangeService.Initialize(exchangeVersion, TimeZoneInfo.Local);

            // These locals are the values the Task.Run lambda captures.
            string domain = domainName;
            Uri serverUri = Converter.ToUri(serverUrl);
            var user = userName;
            var exchangeUser = exchangeUserName;
            var exchangeUserPassword = userPassword;

            // The synchronous connect-and-fetch runs on a thread-pool thread. The window runs from
            // local midnight today to midnight tomorrow, for example 00:00 today up to 00:00 the
            // next day.
            IList<RoomAppointment> appointments = await Task.Run(() =>
            {
                exchangeService.SetConnection(exchangeUser, user, exchangeUserPassword, domain, serverUri);
                return exchangeService.GetRoomAppointments(DateTime.Today, DateTime.Today.AddDays(1));
            });

            // The token is checked only after the query has finished, and a cancelled call returns
            // null rather than throwing, so callers must expect null.
            if (cancel.IsCancellationRequested) return null;

            // Participants stays null when the source list is null, and Organizer is null when
            // absent. UpdateTimeStamp falls back to the current time when there is no iCal stamp.
            return appointments.Select(item => new PlannedMeeting
            {
                Scheduled = new MeetingScheduled
                {
                    Start = item.Start,
                    End = item.End,
                    IsRecurring = item.IsRecurring,
                    IsAllDayEvent = item.IsAllDayEvent,
                },
                JoinOnlineType = item.JoinOnlineType,
                JoinOnlineMeetingUrl = item.JoinOnlineMeetingUrl,
                Participants = item.Participants?.Select(p => new MeetingParticipant
                {
                    Email = p.Email,
                    FullName = p.FullName,
                    IsOptional = p.IsOptional
                }).ToList(),
                Organizer = item.Organizer is not null ? new MeetingOrganizer
                {
                    Email = item.Organizer.Email,
                    FullName = item.Organizer.FullName
                } : null,
                Subject = item.Subject,
                UpdateTimeStamp = item.ICalDateTimeStamp ?? DateTimeOffset.Now,
            }).ToList();
        }
    }
}
