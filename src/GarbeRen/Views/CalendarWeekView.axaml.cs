/*
 * Code-behind for a week calendar view whose two pointer handlers each open the flyout attached to
 * the control that was pressed.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Controls.Primitives;

namespace GarbeRen.Views;

public partial class CalendarWeekView : UserControl
{
    public CalendarWeekView() => InitializeComponent();

    /// <summary>
    /// The sender, not the event source, supplies the flyout, and a sender that is not a Control is
    /// ignored.
    /// </summary>
    private void Event_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Open flyout on click
        if (sender is Control c)
            FlyoutBase.ShowAttachedFlyout(c);
    }

    private void Appointment_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Show flyout when an appointment is clicked
        if (sender is Control c)
            FlyoutBase.ShowAttachedFlyout(c);
    }
}
