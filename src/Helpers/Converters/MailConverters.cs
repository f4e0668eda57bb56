using Aspose.Email.Mapi;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using GarbeRen.Helpers.Enums;
using GarbeRen.Models;

namespace GarbeRen.Helpers.Converters
{
    // Message list: read mails in the normal text brush, unread ones in the accent colour (and bold).
    public class IsReadToForegroundConverter() : FuncConverter((v, p) => v is true ? Conv.Normal : Conv.Accent);
    public class BoolToFontWeightConverter() : FuncConverter((v, p) => v is true ? FontWeight.Bold : FontWeight.Normal);
    public class BoolToAccentColorConverter() : FuncConverter((v, p) => v is true ? Conv.Accent : Conv.Normal);

    // Parameter "TrueColor|FalseColor" (e.g. "Green|Red"); without it: accent / transparent.
    public class BooleanToColorConverter() : FuncConverter((v, p) =>
    {
        var c = (p as string)?.Split('|');
        if (c?.Length == 2) return new SolidColorBrush(Color.Parse(v is true ? c[0] : c[1]));
        return v is true ? Conv.Accent : Brushes.Transparent;
    });

    // Sender avatar: the same address always gets the same colour.
    public class EmailToColorConverter() : FuncConverter((v, p) =>
    {
        string[] palette = ["#0078D4", "#8764B8", "#038387", "#CA5010", "#498205", "#C239B3", "#986F0B", "#D13438"];
        var s = (v as string ?? "").Trim().ToLowerInvariant();
        return new SolidColorBrush(Color.Parse(palette[s.Aggregate(0, (h, ch) => (h * 31 + ch) & 0x7fffffff) % palette.Length]));
    });

    // "John Smith <john@x.com>" → "JS"; "john.smith@x.com" → "JS"; "john" → "J".
    public class EmailToInitialsConverter() : FuncConverter((v, p) =>
    {
        var s = (v as string ?? "").Trim();
        int lt = s.IndexOf('<');
        if (lt > 0) s = s[..lt];
        else if (s.Contains('@')) s = s[..s.IndexOf('@')];
        var parts = s.Split([' ', '.', '_', '-', '"', '\''], StringSplitOptions.RemoveEmptyEntries);
        return string.Concat(parts.Take(2).Select(w => char.ToUpperInvariant(w[0]))) is { Length: > 0 } i ? i : "?";
    });

    // Mail body html: in the dark theme the page gets a dark background and light text.
    public class MailBodyThemeConverter() : FuncConverter((v, p) =>
    {
        var html = v as string ?? "";
        return Application.Current?.ActualThemeVariant == ThemeVariant.Dark
            ? "<style>body{background:#202020;color:#E0E0E0}a{color:#6CB8F6}</style>" + html
            : html;
    });

    public class MapiAttachmentToSizeConverter() : FuncConverter((v, p) =>
        v is MapiAttachment a ? FormatSize(a.BinaryData?.LongLength ?? 0) : "")
    {
        // Outlook style: whole KB rounded up below 1 MB, one decimal above.
        public static string FormatSize(long bytes) =>
            bytes < 1024 * 1024 ? $"{(bytes + 1023) / 1024} KB" : $"{bytes / 1048576.0:0.#} MB";
    }

    // Attachment icon by file extension (geometries in App.axaml).
    public class FileNameToIconConverter() : FuncConverter((v, p) =>
    {
        var key = Path.GetExtension(v as string ?? "").ToLowerInvariant() switch
        {
            ".pdf" => "DocumentPdfRegular",
            ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".tif" or ".tiff" => "ImageRegular",
            ".zip" or ".rar" or ".7z" => "FolderZipRegular",
            ".eml" or ".msg" => "MailRegular",
            _ => "DocumentRegular"
        };
        return Application.Current != null && Application.Current.TryGetResource(key, null, out var g) ? g : null;
    });

    public class TreeNodeToTitleConverter() : FuncConverter((v, p) => v is TreeNode n ? n.Name : "");

    public class MailboxTypeToStringConverter() : FuncConverter((v, p) => v switch
    {
        MailboxType.Primary => "Primary Mailbox",
        MailboxType.Archive => "Archive Mailbox",
        MailboxType.Group => "Group Mailbox",
        _ => ""
    });

    // The search flyout spans the width it is bound to, less the parameter's margin (default 40).
    public class SearchFlyoutWidthConverter() : FuncConverter((v, p) => Math.Max(0, Conv.Num(v) - Conv.Num(p, 40)));
}
