using Avalonia;
using Avalonia.Media;
using GarbeRen.Models;

namespace GarbeRen.Helpers.Converters
{
    // Calendar layout. Heights are in pixels per hour (parameter; the day view's slots are 120 high).
    public class DateTimeToTimeOffsetConverter() : FuncConverter((v, p) =>
        Dates.Of(v) is DateTime d ? d.TimeOfDay.TotalHours * Conv.Num(p, 120) : 0.0);

    // [left, top] → Margin; a single number is the top offset.
    public class OffsetsToMarginConverter() : MultiFuncConverter((vs, p) =>
        vs.Count >= 2 ? new Thickness(Conv.Num(vs[0]), Conv.Num(vs[1]), 0, 0) : new Thickness(0, Conv.Num(vs.FirstOrDefault()), 0, 0));

    // Week view: [day index, top, day column width] → Margin in the week grid.
    public class WeekOffsetsToMarginConverter() : MultiFuncConverter((vs, p) =>
        vs.Count >= 3 ? new Thickness(Conv.Num(vs[0]) * Conv.Num(vs[2]), Conv.Num(vs[1]), 0, 0) : new Thickness(0));

    public class DoubleToIntConverter() : FuncConverter((v, p) => (int)Math.Round(Conv.Num(v)));

    // [percentage, available width] → width; a single percentage takes the width from the parameter.
    public class PercentageToWidthConverter() : MultiFuncConverter((vs, p) =>
        Conv.Num(vs.FirstOrDefault()) / 100 * (vs.Count >= 2 ? Conv.Num(vs[1]) : Conv.Num(p)));

    // Week view: [percentage, week width] → share of one day column (a seventh); MinWidth keeps the parameter (default 20).
    public class WeekDayPercentageToWidthConverter() : MultiFuncConverter((vs, p) =>
        vs.Count >= 2 ? Conv.Num(vs[0]) / 100 * Conv.Num(vs[1]) / 7 : 0.0);

    public class WeekDayPercentageToMinWidthConverter() : MultiFuncConverter((vs, p) =>
        Math.Max(Conv.Num(p, 20), vs.Count >= 2 ? Conv.Num(vs[0]) / 100 * Conv.Num(vs[1]) / 7 : 0.0));

    // A brush, colour, colour text or colour name (App.ColorDictionary), or an appointment's colour → brush; else accent.
    public class ObjectToColorConverter() : FuncConverter((v, p) => ToBrush(v is CalendarEvent e ? e.BackgroundColor : v))
    {
        public static IBrush ToBrush(object? v) => v switch
        {
            IBrush b => b,
            Color c => new SolidColorBrush(c),
            string s when App.ColorDictionary?.TryGetValue(s, out var named) == true => named,
            string s when Color.TryParse(s, out var c) => new SolidColorBrush(c),
            _ => Conv.Accent
        };
    }

    public class ObjectToSubjectConverter() : FuncConverter((v, p) => v switch
    {
        CalendarEvent e => e.Title,
        MessageInfo m => m.Subject,
        _ => v as string ?? ""
    });

    // Outlook's words: an event lasts whole days, an appointment has times.
    public class ObjectToIsEventBoolConverter() : FuncConverter((v, p) => v is CalendarEvent { IsAllDay: true });
    public class ObjectToIsAppointmentConverter() : FuncConverter((v, p) => v is CalendarEvent { IsAllDay: false });
}
