using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace GarbeRen.Converters
{
    /// <summary>CalendarEvent.BackgroundColor (a name of App.ColorDictionary or a colour text) to the event's brush.</summary>
    public class EventColorConverter : IValueConverter
    {
        public static readonly EventColorConverter Instance = new();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var name = value as string ?? "Blue";
            if (App.ColorDictionary != null && App.ColorDictionary.TryGetValue(name, out var brush)) return brush;
            return Color.TryParse(name, out var color) ? new SolidColorBrush(color) : new SolidColorBrush(Color.Parse("#2B579A"));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
