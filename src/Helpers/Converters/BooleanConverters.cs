using System.Collections;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using GarbeRen.Helpers.Enums;
using GarbeRen.Models;

namespace GarbeRen.Helpers.Converters
{
    // One-way converters: each class passes its rule (value, parameter) => result to these bases.
    public abstract class FuncConverter(Func<object?, object?, object?> convert) : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => convert(value, parameter);
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    public abstract class MultiFuncConverter(Func<IList<object?>, object?, object?> convert) : IMultiValueConverter
    {
        public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture) => convert(values, parameter);
    }

    internal static class Conv
    {
        public static double Num(object? v, double fallback = 0) => v switch
        {
            null => fallback,
            string s => double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : fallback,
            IConvertible c => c.ToDouble(CultureInfo.InvariantCulture),
            _ => fallback
        };

        public static IBrush Resource(string key, IBrush fallback)
        {
            var app = Application.Current;
            if (app != null && app.TryGetResource(key, app.ActualThemeVariant, out var r))
                return r as IBrush ?? (r is Color c ? new SolidColorBrush(c) : fallback);
            return fallback;
        }

        public static IBrush Accent => Resource("SystemAccentColor", Brushes.DodgerBlue);
        public static IBrush Normal => Resource("SystemControlForegroundBaseHighBrush", Brushes.Black);

        public static bool IsEmpty(object? v) => v switch
        {
            null => true,
            ICollection c => c.Count == 0,
            IEnumerable e => !e.GetEnumerator().MoveNext(),
            _ => Num(v) == 0
        };
    }

    // History row: the retry button is enabled while the migration has failed items and no retry runs.
    public class FailedButtonEnabledConverter() : FuncConverter((v, p) =>
        v is HistoryInfo h ? h.FailedCount > 0 && !h.IsFailedProcessing : Conv.Num(v) > 0);

    // Bulk row: the Cancel button is enabled while the file waits or runs.
    public class StatusToBooleanConverter() : FuncConverter((v, p) => v is Status.Processing or Status.Pending);

    public class GreaterThanZeroToBoolConverter() : FuncConverter((v, p) => Conv.Num(v) > 0);
    public class StringToBoolConverter() : FuncConverter((v, p) => !string.IsNullOrWhiteSpace(v as string));
    public class IsNullConverter() : FuncConverter((v, p) => v is null);
    public class IsNotNullConverter() : FuncConverter((v, p) => v is not null);
    public class IsListEmptyConverter() : FuncConverter((v, p) => Conv.IsEmpty(v));
    public class IsListNotEmptyConverter() : FuncConverter((v, p) => !Conv.IsEmpty(v));

    public class AndBooleanMultiConverter() : MultiFuncConverter((vs, p) => vs.Count > 0 && vs.All(x => x is true));

    // Password and its confirmation: true when both are given and equal.
    public class PasswordMatchToBoolConverter() : MultiFuncConverter((vs, p) =>
        vs.Count == 2 && vs[0] is string a && a.Length > 0 && a == vs[1] as string);

    public class BooleanToOpacityConverter() : FuncConverter((v, p) => v is true ? 1.0 : 0.0);
    public class BoolToOpacityConverter() : FuncConverter((v, p) => v is true ? 1.0 : Conv.Num(p, 0.5));

    // Slide-in panel: shown (true) at 0, hidden pushed right by the parameter's width.
    public class BooleanToTranslateXConverter() : FuncConverter((v, p) => v is true ? 0.0 : Conv.Num(p, 300));
}
