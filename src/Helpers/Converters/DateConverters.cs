using System.Globalization;
using GarbeRen.Models;

namespace GarbeRen.Helpers.Converters
{
    // Date and time texts (of a date or of an appointment's start); a string parameter, where given, is the format.
    internal static class Dates
    {
        public static DateTime? Of(object? v) => v switch
        {
            DateTime d => d,
            DateTimeOffset o => o.LocalDateTime,
            CalendarEvent e => e.Start,
            _ => null
        };

        public static object? Format(object? v, object? p, string format) => Of(v)?.ToString(p as string ?? format) ?? "";

        public static DateTime WeekStart(DateTime d)
        {
            int diff = (7 + (d.DayOfWeek - CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek)) % 7;
            return d.Date.AddDays(-diff);
        }
    }

    public class DateTimeToStringConverter() : FuncConverter((v, p) => Dates.Format(v, p, "g"));

    // Message list: today's mails show the time, older ones the date.
    public class DateToStringConverter() : FuncConverter((v, p) =>
        Dates.Of(v) is DateTime d ? d.ToString(p as string ?? (d.Date == DateTime.Today ? "t" : "d")) : "");

    public class DateToDayMonthYearConverter() : FuncConverter((v, p) => Dates.Format(v, p, "dd MMMM yyyy"));
    public class DateTimeToWeekDayDayConverter() : FuncConverter((v, p) => Dates.Format(v, p, "ddd dd"));
    public class EventDateToStringConverter() : FuncConverter((v, p) => Dates.Format(v, p, "dddd, dd MMMM yyyy"));
    public class StartDateToStringConverter() : FuncConverter((v, p) => Dates.Of(v) is DateTime d ? $"Start: {d:f}" : "");
    public class EndDateToStringConverter() : FuncConverter((v, p) => Dates.Of(v is CalendarEvent e ? e.End : v) is DateTime d ? $"End: {d:f}" : "");

    // [start, end] → "09:00 - 10:30"
    public class DateTimeToTimeRangeConverter() : MultiFuncConverter((vs, p) =>
        vs.Count == 2 && Dates.Of(vs[0]) is DateTime s && Dates.Of(vs[1]) is DateTime e ? $"{s:t} - {e:t}" : "");

    // Any day → its week, e.g. "07 Dec - 13 Dec 2026".
    public class DayToWeekStringConverter() : FuncConverter((v, p) =>
        Dates.Of(v) is DateTime d ? $"{Dates.WeekStart(d):dd MMM} - {Dates.WeekStart(d).AddDays(6):dd MMM yyyy}" : "");

    public class DateToWeekNumberConverter() : FuncConverter((v, p) =>
        Dates.Of(v) is DateTime d ? $"Week {ISOWeek.GetWeekOfYear(d)}" : "");
}
