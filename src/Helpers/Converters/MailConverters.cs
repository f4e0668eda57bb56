/*
 * Converts message, attachment and mailbox values into brushes, font weights, texts and icons for
 * the mail views. The colour converters take theme brushes from Conv or parse colour texts. The
 * avatar converters derive a stable colour and initials from an address. The rest format
 * attachment sizes, pick attachment icons by file extension and name mailbox kinds.
 */
using System.Globalization;
using Aspose.Email.Mapi;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using GarbeRen.Helpers.Enums;
using GarbeRen.Models;

namespace GarbeRen.Helpers.Converters
{
    // Message list: read mails in the normal text brush, unread ones in the accent colour (and bold).
    public class IsReadToForegroundConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // The order is the reverse of BoolToAccentColorConverter's: true, meaning read, gives
            // the normal brush.
            return value is true ? Conv.Normal : Conv.Accent;
        }
    }

    public class BoolToFontWeightConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value is true ? FontWeight.Bold : FontWeight.Normal;
        }
    }

    public class BoolToAccentColorConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value is true ? Conv.Accent : Conv.Normal;
        }
    }

    // Parameter "TrueColor|FalseColor" (e.g. "Green|Red"); without it: accent / transparent.
    public class BooleanToColorConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            var colors = (parameter as string)?.Split('|');
            // The parameter must split into exactly two parts, each a colour text that Color.Parse
            // accepts; any other count falls back to accent and transparent.
            if (colors?.Length == 2)
                return new SolidColorBrush(Color.Parse(value is true ? colors[0] : colors[1]));
            return value is true ? Conv.Accent : Brushes.Transparent;
        }
    }

    // Sender avatar: the same address always gets the same colour.
    public class EmailToColorConverter : OneWayConverter
    {
        private static readonly string[] Palette = ["#0078D4", "#8764B8", "#038387", "#CA5010", "#498205", "#C239B3", "#986F0B", "#D13438"];

        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            var address = (value as string ?? "").Trim().ToLowerInvariant();
            int hash = 0;
            foreach (char character in address)
            {
                // A string hash with multiplier 31, kept non-negative by masking the sign bit at
                // each step, so the modulo below always gives a valid index. For example, "ab"
                // gives 97, then 97*31+98 = 3105, and 3105 % 8 = 1 picks the second colour.
                hash = (hash * 31 + character) & 0x7fffffff;
            }
            return new SolidColorBrush(Color.Parse(Palette[hash % Palette.Length]));
        }
    }

    // "John Smith <john@x.com>" → "JS"; "john.smith@x.com" → "JS"; "john" → "J".
    public class EmailToInitialsConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            var name = (value as string ?? "").Trim();
            // Only a "<" after some text cuts off the display name; otherwise an address is cut at
            // its "@", which keeps the local part.
            int lessThan = name.IndexOf('<');
            if (lessThan > 0)
                name = name[..lessThan];
            else if (name.Contains('@'))
                name = name[..name.IndexOf('@')];

            // Splits on spaces, dots, underscores, hyphens and quotes, and only the first two
            // parts give initials, so "Mary Ann Lee" gives "MA".
            var parts = name.Split([' ', '.', '_', '-', '"', '\''], StringSplitOptions.RemoveEmptyEntries);
            string initials = "";
            for (int i = 0; i < parts.Length && i < 2; i++)
            {
                initials += char.ToUpperInvariant(parts[i][0]);
            }
            // Empty input, or input with no usable parts, gives "?".
            return initials.Length > 0 ? initials : "?";
        }
    }

    // Mail body html: in the dark theme the page gets a dark background and light text.
    public class MailBodyThemeConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            var html = value as string ?? "";
            if (Application.Current?.ActualThemeVariant == ThemeVariant.Dark)
                return "<style>body{background:#202020;color:#E0E0E0}a{color:#6CB8F6}</style>" + html;
            return html;
        }
    }

    public class MapiAttachmentToSizeConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is MapiAttachment attachment)
                return FormatSize(attachment.BinaryData?.LongLength ?? 0);
            return "";
        }

        // Outlook style: whole KB rounded up below 1 MB, one decimal above.
        public static string FormatSize(long bytes)
        {
            // Below 1 MB, adding 1023 before integer division rounds up: 0 bytes give 0 KB, 1 byte
            // gives 1 KB and 1025 bytes give 2 KB. From 1 MB up, one optional decimal is shown, so
            // 1572864 bytes give 1.5 MB.
            if (bytes < 1024 * 1024)
                return $"{(bytes + 1023) / 1024} KB";
            return $"{bytes / 1048576.0:0.#} MB";
        }
    }

    // Attachment icon by file extension (geometries in App.axaml).
    public class FileNameToIconConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Only the lowercased extension counts, so "Photo.JPG" maps to ImageRegular; a name
            // without an extension gets DocumentRegular.
            string key = Path.GetExtension(value as string ?? "").ToLowerInvariant() switch
            {
                ".pdf" => "DocumentPdfRegular",
                ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".tif" or ".tiff" => "ImageRegular",
                ".zip" or ".rar" or ".7z" => "FolderZipRegular",
                ".eml" or ".msg" => "MailRegular",
                _ => "DocumentRegular"
            };
            // The resource is looked up with no theme variant; a missing key gives null, so no
            // icon is shown.
            if (Application.Current != null && Application.Current.TryGetResource(key, null, out var geometry))
                return geometry;
            return null;
        }
    }

    public class TreeNodeToTitleConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value is TreeNode node ? node.Name : "";
        }
    }

    public class MailboxTypeToStringConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value switch
            {
                MailboxType.Primary => "Primary Mailbox",
                MailboxType.Archive => "Archive Mailbox",
                MailboxType.Group => "Group Mailbox",
                _ => ""
            };
        }
    }

    // The search flyout spans the width it is bound to, less the parameter's margin (default 40).
    public class SearchFlyoutWidthConverter : OneWayConverter
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Clamped at 0 so that a narrow host never yields a negative width; a width of 300
            // with the default margin gives 260.
            return Math.Max(0, Conv.Num(value) - Conv.Num(parameter, 40));
        }
    }
}
