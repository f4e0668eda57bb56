/*
 * Builds a dictionary of six fixed named brushes and adds an "Accent" brush taken from the
 * platform's accent colour, returning it as an already completed task.
 */
using Avalonia;
using Avalonia.Media;

namespace GarbeRen.Helpers
{
    public static class ColorHelper
    {
        /// <summary>The system accent colours and the palette the calendar gives its folders, by name.</summary>
        public static Task<Dictionary<string, SolidColorBrush>> GetSystemColorsAsync()
        {
            var colors = new Dictionary<string, SolidColorBrush>
            {
                ["Blue"] = new(Color.Parse("#2B579A")),
                ["Green"] = new(Color.Parse("#3A7D44")),
                ["Orange"] = new(Color.Parse("#C8641E")),
                ["Purple"] = new(Color.Parse("#6B4C9A")),
                ["Teal"] = new(Color.Parse("#1F7A7A")),
                ["Red"] = new(Color.Parse("#A4373A"))
            };

            var values = Application.Current?.PlatformSettings?.GetColorValues();
            // When there is no current application, or the platform gives no colour values, Accent
            // falls back to the palette's Blue.
            colors["Accent"] = new(values?.AccentColor1 ?? colors["Blue"].Color);
            return Task.FromResult(colors);
        }
    }
}
