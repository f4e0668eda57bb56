// A stand-in for the Avalonia.WebView / Avalonia.WebView.Desktop packages (browser control), used because they are not served here.
// It shows the text of the page it is given (tags stripped) and runs no script.
using System.Net;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace AvaloniaWebView
{
    public class WebView : Decorator
    {
        public static readonly StyledProperty<string> HtmlContentProperty = AvaloniaProperty.Register<WebView, string>(nameof(HtmlContent));
        private readonly SelectableTextBlock _text = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) };

        public WebView() => Child = new ScrollViewer { Content = _text };

        public string HtmlContent { get => GetValue(HtmlContentProperty); set => SetValue(HtmlContentProperty, value); }

        /// <summary>
        /// Gives null and runs nothing, where the library's WebView runs the script in the page.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string script) => Task.FromResult<string>(null);

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == HtmlContentProperty) _text.Text = ToText(HtmlContent);
        }

        private static string ToText(string html)
        {
            if (string.IsNullOrEmpty(html)) return "";
            var s = Regex.Replace(html, @"<(script|style|head)\b.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"<br\s*/?>|</(p|div|tr|li|h\d|table)\s*>", "\n", RegexOptions.IgnoreCase);
            s = WebUtility.HtmlDecode(Regex.Replace(s, "<[^>]*>", ""));
            return Regex.Replace(s.Replace("\r", ""), @"\n[ \t]*\n(\s*\n)+", "\n\n").Trim();
        }
    }
}

namespace Avalonia.WebView.Desktop
{
    public static class AppBuilderExtensions
    {
        /// <summary>
        /// Returns the builder as is; the library's version sets up the desktop browser.
        /// </summary>
        public static AppBuilder UseDesktopWebView(this AppBuilder builder) => builder;
    }
}
