/*
 * Code-behind whose two pointer handlers each open the flyout attached to the control that was
 * pressed.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

namespace GarbeRen.Views;

public partial class CalendarWeekView : UserControl
{
    public CalendarWeekView()
    {
        InitializeComponent();
    }

    private void Event_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Senders that are not controls are ignored, because showing an attached flyout needs a
        // Control.
        if (sender is Control control)
        {
            FlyoutBase.ShowAttachedFlyout(control);
        }
    }

    private void Appointment_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Behaves exactly like Event_PointerPressed.
        if (sender is Control control)
        {
            FlyoutBase.ShowAttachedFlyout(control);
        }
    }
}
