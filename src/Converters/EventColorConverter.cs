using System.Globalization;
using GarbeRen.Helpers.Converters;

namespace GarbeRen.Converters
{
    /// <summary>
    /// CalendarEvent.BackgroundColor (a name of App.ColorDictionary or a colour text) to the event's brush,
    /// for the calendar views' x:Static binding; the brush is ObjectToColorConverter's.
    /// </summary>
    public class EventColorConverter : OneWayConverter
    {
        public static readonly EventColorConverter Instance = new EventColorConverter();

        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return ObjectToColorConverter.ToBrush(value as string ?? "Blue");
        }
    }
}
