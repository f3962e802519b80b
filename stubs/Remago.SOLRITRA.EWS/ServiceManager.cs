// Stand-in for the maker's Exchange connector (Remago.SOLRITRA.EWS), which can't be had: the members that
// DravoVo's ExchangeCalendarService calls. No Exchange server is rebuilt: connecting always fails with the
// error a refused connection gives, so the calendar shows no bookings.
using System;
using System.Collections.Generic;
using Microsoft.Exchange.WebServices.Data;

namespace Remago.SOLRITRA.EWS
{
    public class ServiceManager : IDisposable
    {
        private ExchangeVersion version;
        private TimeZoneInfo timeZone;
        private bool connected;

        public void Initialize(ExchangeVersion exchangeVersion, TimeZoneInfo timeZone)
        {
            version = exchangeVersion;
            this.timeZone = timeZone;
        }

        public void SetConnection(string exchangeUserName, string userName, string password, string domainName, Uri serverUrl)
        {
            connected = false;
            throw new ServiceRequestException("The Exchange server " + serverUrl + " can't be reached from here.");
        }

        public IList<RoomAppointment> GetRoomAppointments(DateTime start, DateTime end)
        {
            if (!connected)
                throw new ServiceRequestException("No connection to an Exchange server.");
            return new List<RoomAppointment>();
        }

        public void Dispose()
        {
            connected = false;
        }
    }

    /// <summary>
    /// A booking of the room, as the connector reads it from the calendar.
    /// </summary>
    public class RoomAppointment
    {
        public DateTimeOffset Start { get; set; }
        public DateTimeOffset? End { get; set; }
        public bool IsRecurring { get; set; }
        public bool IsAllDayEvent { get; set; }
        public string JoinOnlineType { get; set; }
        public string JoinOnlineMeetingUrl { get; set; }
        public IList<AppointmentAttendee> Participants { get; set; }
        public AppointmentAttendee Organizer { get; set; }
        public string Subject { get; set; }
        public DateTimeOffset? ICalDateTimeStamp { get; set; }
    }

    public class AppointmentAttendee
    {
        public string Email { get; set; }
        public string FullName { get; set; }
        public bool IsOptional { get; set; }
    }
}
