namespace GarbeRen.Models
{
    /// <summary>One hour of the calendar's day view and the appointments that start in it.</summary>
    public class DayTimeSlot
    {
        public string Label { get; set; }
        public List<CalendarEvent> CalendarEvents { get; set; } = new();
    }
}
