/*
 * Loads the control's markup, and its two pointer-press handlers each open the flyout attached to
 * whichever control was pressed.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Controls.Primitives;

namespace GarbeRen.Views;

public partial class CalendarDayView : UserControl
{
    public CalendarDayView()
    {
        InitializeComponent();
    }

    private void Appointment_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A sender that is not a Control is ignored, so no flyout opens.
        if (sender is Control control)
        {
            FlyoutBase.ShowAttachedFlyout(control);
        }
    }
    private void Event_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control control)
        {
            FlyoutBase.ShowAttachedFlyout(control);
        }
    }
}
