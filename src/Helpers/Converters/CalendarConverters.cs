using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using GarbeRen.Models;

namespace GarbeRen.Helpers.Converters
{
    // Calendar layout. Heights are in pixels per hour (parameter; the day view's slots are 120 high).
    public class DateTimeToTimeOffsetConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (Dates.Of(value) is DateTime date)
                return date.TimeOfDay.TotalHours * Conv.Num(parameter, 120);
            return 0.0;
        }
    }

    // [left, top] → Margin; a single number is the top offset.
    public class OffsetsToMarginConverter : IMultiValueConverter
    {
        public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            if (values.Count >= 2)
                return new Thickness(Conv.Num(values[0]), Conv.Num(values[1]), 0, 0);
            return new Thickness(0, Conv.Num(values.FirstOrDefault()), 0, 0);
        }
    }

    // Week view: [day index, top, day column width] → Margin in the week grid.
    public class WeekOffsetsToMarginConverter : IMultiValueConverter
    {
        public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            if (values.Count >= 3)
                return new Thickness(Conv.Num(values[0]) * Conv.Num(values[2]), Conv.Num(values[1]), 0, 0);
            return new Thickness(0);
        }
    }

    public class DoubleToIntConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return (int)Math.Round(Conv.Num(value));
        }
    }

    // [percentage, available width] → width; a single percentage takes the width from the parameter.
    public class PercentageToWidthConverter : IMultiValueConverter
    {
        public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            double width = values.Count >= 2 ? Conv.Num(values[1]) : Conv.Num(parameter);
            return Conv.Num(values.FirstOrDefault()) / 100 * width;
        }
    }

    // Week view: [percentage, week width] → share of one day column (a seventh).
    public class WeekDayPercentageToWidthConverter : IMultiValueConverter
    {
        public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            return DayColumnShare(values);
        }

        public static double DayColumnShare(IList<object?> values)
        {
            if (values.Count >= 2)
                return Conv.Num(values[0]) / 100 * Conv.Num(values[1]) / 7;
            return 0.0;
        }
    }

    // The same share of a day column, at least the parameter (default 20).
    public class WeekDayPercentageToMinWidthConverter : IMultiValueConverter
    {
        public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            return Math.Max(Conv.Num(parameter, 20), WeekDayPercentageToWidthConverter.DayColumnShare(values));
        }
    }

    // A brush, colour, colour text or colour name (App.ColorDictionary), or an appointment's colour → brush; else accent.
    public class ObjectToColorConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is CalendarEvent calendarEvent)
                return ToBrush(calendarEvent.BackgroundColor);
            return ToBrush(value);
        }

        public static IBrush ToBrush(object? value)
        {
            return value switch
            {
                IBrush brush => brush,
                Color color => new SolidColorBrush(color),
                string name when App.ColorDictionary?.TryGetValue(name, out var named) == true => named,
                string text when Color.TryParse(text, out var color) => new SolidColorBrush(color),
                _ => Conv.Accent
            };
        }
    }

    public class ObjectToSubjectConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value switch
            {
                CalendarEvent calendarEvent => calendarEvent.Title,
                MessageInfo message => message.Subject,
                _ => value as string ?? ""
            };
        }
    }

    // Outlook's words: an event lasts whole days, an appointment has times.
    public class ObjectToIsEventBoolConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value is CalendarEvent { IsAllDay: true };
        }
    }

    public class ObjectToIsAppointmentConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value is CalendarEvent { IsAllDay: false };
        }
    }
}
