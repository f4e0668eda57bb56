/*
 * One appointment's text, local start and end, and colour; IsAllDay is derived from the times and
 * TimeRange formats them.
 */
namespace GarbeRen.Models
{
    /// <summary>An appointment of a PST calendar as the calendar views show it.</summary>
    public class CalendarEvent
    {
        public string Title { get; set; }
        public string Location { get; set; }
        public string Body { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string BackgroundColor { get; set; }

        public bool IsAllDay
        {
            // All-day means starting at midnight and lasting whole days, e.g. midnight to midnight
            // two days later is 48 hours; 36 hours is not.
            get => Start.TimeOfDay == TimeSpan.Zero && (End - Start).TotalHours >= 24 && (End - Start).TotalHours % 24 == 0;
        }

        public string TimeRange
        {
            get => IsAllDay ? "All day" : $"{Start:t} - {End:t}";
        }
    }
}
