using System.Collections.Generic;
using System.Windows;

namespace DravoVo.Utils
{
    /// <summary>
    /// The calendar's list before its first load: empty (CalendarControl.UpdateData sets the
    /// service's meetings in its place).
    /// </summary>
    public static class ApplicationService
    {
        public static IList<PlannedMeeting> CalendarDataService { get; } = new PlannedMeeting[0];
    }

    /// <summary>
    /// Member names the views use as paths.
    /// </summary>
    public static class ApplicationMemberNames
    {
        public const string CalendarListViewTextSearchPath = nameof(PlannedMeeting.Subject);
    }

    /// <summary>
    /// Texts the views read through x:Static.
    /// </summary>
    public static class SharedResources
    {
        public static string NoUpcomingMeetingStringResource => LanguageDictionary.Default.GetValue("CalendarNoMeetings");
    }

    /// <summary>
    /// The permissions the views ask for; each is granted unless the program takes it away.
    /// </summary>
    public static class PermissionService
    {
        public static Permission CalendarAppointmentsService { get; } = new Permission();
    }

    public class Permission : ObservableObject
    {
        private bool _Default = true;

        /// <summary>
        /// Whether the permission is granted.
        /// </summary>
        public bool Default
        {
            get { return _Default; }
            set { if (_Default != value) { _Default = value; OnPropertyChanged(nameof(Default)); } }
        }
    }
}
