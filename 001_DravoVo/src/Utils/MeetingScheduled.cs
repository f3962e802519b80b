/*
 * Describes when a meeting takes place, with a start, an optional end and recurring, all-day and
 * free-time flags. The length is the end minus the start and is turned into localized text through
 * LanguageDictionary.Default, so a meeting with no end has no length and empty text.
 */
using System;

namespace DravoVo.Utils
{
    public class MeetingScheduled
    {
        private DateTimeOffset _start;
        private DateTimeOffset? _end;
        private bool _isRecurring = false;
        private bool _isAllDayEvent = false;
        private bool _isFreeTime = false;
        public DateTimeOffset Start
        {
            get { return _start; }
            set { _start = value; }
        }
        public DateTimeOffset? End
        {
            get { return _end; }
            set { _end = value; }
        }
        public bool IsRecurring
        {
            get { return _isRecurring; }
            set { _isRecurring = value; }
        }
        public bool IsAllDayEvent
        {
            get { return _isAllDayEvent; }
            set { _isAllDayEvent = value; }
        }
        public TimeSpan? Duration
        {
            get
            {
                // An end earlier than the start yields a negative span rather than null.
                if (End.HasValue)
                    return (TimeSpan?)(End.Value - Start);
                return null;
            }
        }
        public string DurationText
        {
            get
            {
                if (Duration.HasValue == true)
                {
                    TimeSpan duration = Duration.Value;
                    // Only whole days, hours and minutes are used, so seconds are dropped; a
                    // negative span makes every part non-positive, and the text comes out empty.
                    int days = duration.Days;
                    int hours = duration.Hours;
                    int minutes = duration.Minutes;

                    String day = LanguageDictionary.Default.GetValue("CalendarDay");
                    // The plural key is used only above one, so a count of 1 keeps the singular
                    // word.
                    if (days > 1)
                        day = LanguageDictionary.Default.GetValue("CalendarDays");

                    String hour = LanguageDictionary.Default.GetValue("CalendarHour");
                    if (hours > 1)
                        hour = LanguageDictionary.Default.GetValue("CalendarHours");

                    String minute = LanguageDictionary.Default.GetValue("CalendarMinute");
                    if (minutes > 1)
                        minute = LanguageDictionary.Default.GetValue("CalendarMinutes");

                    string space = " ";

                    String text = "" + (days > 0 ? days.ToString() + space + day + space : "") + (hours > 0 ? (days > 0 ? space + hours.ToString() + space + hour + space : hours.ToString() + space + hour + space) : "") + (minutes > 0 ? (hours > 0 ? space + minutes.ToString() + space + minute + space : minutes.ToString() + space + minute + space) : "");
                    // Each part ends with a space and later parts also begin with one, so this
                    // collapses the doubles: taking the words as day, hours and minutes, 1 day 2
                    // hours 30 minutes goes from "1 day  2 hours  30 minutes " to "1 day 2 hours
                    // 30 minutes ", keeping the trailing space.
                    return text.Replace(space + space, space);
                }
                return "";
            }
        }


        public bool IsFreeTime
        {
            get { return _isFreeTime; }
            set { _isFreeTime = value; }
        }
    }
}
