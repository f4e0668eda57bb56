/*
 * Turns dates, date offsets and calendar events into display texts for bindings. Dates.Of brings
 * each accepted input to a DateTime, taking an event's Start and an offset's local time, and gives
 * null for anything else. Each converter shows that null as an empty string. The
 * DateFormatConverter subclasses differ only in their default format. The other converters build
 * fixed texts such as time ranges, week ranges and week numbers.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using GarbeRen.Models;

namespace GarbeRen.Helpers.Converters
{
    // Date and time texts (of a date or of an appointment's start); a string parameter, where given, is the format.
    internal static class Dates
    {
        public static DateTime? Of(object? value)
        {
            return value switch
            {
                DateTime date => date,
                DateTimeOffset offset => offset.LocalDateTime,
                CalendarEvent calendarEvent => calendarEvent.Start,
                _ => null
            };
        }

        public static DateTime WeekStart(DateTime date)
        {
            // Counts the days back to the culture's first day of the week; adding 7 before the
            // modulo keeps the result non-negative. With Monday as the first day, a Sunday gives
            // (7 + (0 - 1)) % 7 = 6, so its week starts six days earlier.
            int diff = (7 + (date.DayOfWeek - CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek)) % 7;
            // date.Date drops the time, so the week start is at midnight.
            return date.Date.AddDays(-diff);
        }
    }

    // A date in its converter's format, or in the parameter's where given.
    public abstract class DateFormatConverter : OneWayConverter
    {
        private readonly string _format;

        protected DateFormatConverter(string format)
        {
            _format = format;
        }

        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // A string parameter replaces the default format. No format provider is passed, so the
            // current culture applies.
            return Dates.Of(value)?.ToString(parameter as string ?? _format) ?? "";
        }
    }

    public class DateTimeToStringConverter : DateFormatConverter
    {
        public DateTimeToStringConverter() : base("g")
        {
        }
    }

    // Message list: today's mails show the time, older ones the date.
    public class DateToStringConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (Dates.Of(value) is DateTime date)
                return date.ToString(parameter as string ?? (date.Date == DateTime.Today ? "t" : "d"));
            return "";
        }
    }

    public class DateToDayMonthYearConverter : DateFormatConverter
    {
        public DateToDayMonthYearConverter() : base("dd MMMM yyyy")
        {
        }
    }

    public class DateTimeToWeekDayDayConverter : DateFormatConverter
    {
        public DateTimeToWeekDayDayConverter() : base("ddd dd")
        {
        }
    }

    public class EventDateToStringConverter : DateFormatConverter
    {
        public EventDateToStringConverter() : base("dddd, dd MMMM yyyy")
        {
        }
    }

    public class StartDateToStringConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (Dates.Of(value) is DateTime date)
                return $"Start: {date:f}";
            return "";
        }
    }

    public class EndDateToStringConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // For an event, its End is used; any other value is taken as the end date itself.
            var end = value is CalendarEvent calendarEvent ? calendarEvent.End : value;
            if (Dates.Of(end) is DateTime date)
                return $"End: {date:f}";
            return "";
        }
    }

    // [start, end] → "09:00 - 10:30"
    public class DateTimeToTimeRangeConverter : IMultiValueConverter
    {
        public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            // Needs exactly two values that both read as dates; otherwise the text is empty.
            if (values.Count == 2 && Dates.Of(values[0]) is DateTime start && Dates.Of(values[1]) is DateTime end)
                return $"{start:t} - {end:t}";
            return "";
        }
    }

    // Any day → its week, e.g. "07 Dec - 13 Dec 2026".
    public class DayToWeekStringConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (Dates.Of(value) is DateTime date)
            {
                var weekStart = Dates.WeekStart(date);
                // Only the end date carries the year, so a week that crosses New Year shows just
                // the later year.
                return $"{weekStart:dd MMM} - {weekStart.AddDays(6):dd MMM yyyy}";
            }
            return "";
        }
    }

    public class DateToWeekNumberConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (Dates.Of(value) is DateTime date)
                return $"Week {ISOWeek.GetWeekOfYear(date)}";
            return "";
        }
    }
}
