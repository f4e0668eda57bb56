/*
 * Supplies a shared static template that produces a horizontally stretched Canvas panel for the
 * calendar day view.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GarbeRen.Models;
using GarbeRen.ViewModels;
using CommunityToolkit.Mvvm.Input;

namespace GarbeRen.Views
{
    public partial class CalendarDayView : UserControl
    {
        /// <summary>
        /// Each build of the template creates a new Canvas, so no two hosts share one panel
        /// instance.
        /// </summary>
        private static readonly FuncTemplate<Panel?> DayCanvasPanelTemplate =
            new FuncTemplate<Panel?>(() => new Canvas
            {
                HorizontalAlignment = HorizontalAlignment.Stretch
            });
    }
}
