/*
 * Supplies the one-way base class, the Conv helper for numbers, theme brushes and emptiness, and
 * the boolean, opacity and offset converters used in bindings. Most converters read their input
 * through Conv, so strings, numeric types and null are treated the same way everywhere. The two
 * multi-value converters read the binding's value list directly.
 */
using System.Collections;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using GarbeRen.Helpers.Enums;
using GarbeRen.Models;

namespace GarbeRen.Helpers.Converters
{
    /// <summary>
    /// The base of the one-way converters: each converter writes its Convert; none converts back.
    /// </summary>
    public abstract class OneWayConverter : IValueConverter
    {
        public abstract object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture);

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Every converter built on this base is one-way; a binding that tries to write back
            // gets NotSupportedException.
            throw new NotSupportedException();
        }
    }

    internal static class Conv
    {
        /// <summary>
        /// Strings are parsed with the invariant culture and any number style, so "1,5" reads as 15
        /// because the comma is a thousands separator. A bool goes through IConvertible and gives 1
        /// or 0. An unparsable string or a non-convertible object gives the fallback.
        /// </summary>
        public static double Num(object? value, double fallback = 0)
        {
            return value switch
            {
                null => fallback,
                string text => double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var number) ? number : fallback,
                IConvertible convertible => convertible.ToDouble(CultureInfo.InvariantCulture),
                _ => fallback
            };
        }

        public static IBrush Resource(string key, IBrush fallback)
        {
            var app = Application.Current;
            // The resource is looked up for the app's current theme variant, so the brush follows
            // the light or dark theme. A Color resource is wrapped in a new brush, and a resource
            // of any other type gives the fallback.
            if (app != null && app.TryGetResource(key, app.ActualThemeVariant, out var resource))
            {
                if (resource is IBrush brush)
                    return brush;
                return resource is Color color ? new SolidColorBrush(color) : fallback;
            }
            return fallback;
        }

        public static IBrush Accent
        {
            get => Resource("SystemAccentColor", Brushes.DodgerBlue);
        }

        public static IBrush Normal
        {
            get => Resource("SystemControlForegroundBaseHighBrush", Brushes.Black);
        }

        /// <summary>
        /// A collection is empty when its Count is 0, and other enumerables are probed with a
        /// single MoveNext. Anything else is empty when it reads as 0, so an unparsable string or a
        /// non-convertible object also counts as empty.
        /// </summary>
        public static bool IsEmpty(object? value)
        {
            return value switch
            {
                null => true,
                ICollection collection => collection.Count == 0,
                IEnumerable enumerable => !enumerable.GetEnumerator().MoveNext(),
                _ => Num(value) == 0
            };
        }
    }

    // History row: the retry button is enabled while the migration has failed items and no retry runs.
    public class FailedButtonEnabledConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Bound to a HistoryInfo, both conditions apply; bound to a plain count, any value
            // above 0 enables the button.
            if (value is HistoryInfo historyInfo)
                return historyInfo.FailedCount > 0 && !historyInfo.IsFailedProcessing;
            return Conv.Num(value) > 0;
        }
    }

    // Bulk row: the Cancel button is enabled while the file waits or runs.
    public class StatusToBooleanConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Completed, Failed and Canceled, as well as any non-Status value, disable the button.
            return value is Status.Processing or Status.Pending;
        }
    }

    public class GreaterThanZeroToBoolConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return Conv.Num(value) > 0;
        }
    }

    public class StringToBoolConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // A non-string value gives false, as do empty and whitespace-only strings.
            return !string.IsNullOrWhiteSpace(value as string);
        }
    }

    public class IsNullConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value is null;
        }
    }

    public class IsNotNullConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value is not null;
        }
    }

    public class IsListEmptyConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return Conv.IsEmpty(value);
        }
    }

    public class IsListNotEmptyConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return !Conv.IsEmpty(value);
        }
    }

    public class AndBooleanMultiConverter : IMultiValueConverter
    {
        public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            // An empty value list gives false rather than a vacuous true.
            if (values.Count == 0)
                return false;
            foreach (var value in values)
            {
                // Only a boxed true passes; null, the string "True" and values of any other type
                // make the result false.
                if (value is not true)
                    return false;
            }
            return true;
        }
    }

    // Password and its confirmation: true when both are given and equal.
    public class PasswordMatchToBoolConverter : IMultiValueConverter
    {
        public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            // Exactly two values are needed, and an empty password never matches, even when the
            // confirmation is also empty.
            if (values.Count != 2)
                return false;
            return values[0] is string password && password.Length > 0 && password == values[1] as string;
        }
    }

    public class BooleanToOpacityConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value is true ? 1.0 : 0.0;
        }
    }

    public class BoolToOpacityConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // False or null gives the parameter's opacity, or 0.5 when there is no parameter; for
            // example, a parameter of "0.3" dims the control to 0.3.
            return value is true ? 1.0 : Conv.Num(parameter, 0.5);
        }
    }

    // Slide-in panel: shown (true) at 0, hidden pushed right by the parameter's width.
    public class BooleanToTranslateXConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Without a parameter, a hidden panel is moved 300 to the right.
            return value is true ? 0.0 : Conv.Num(parameter, 300);
        }
    }
}
