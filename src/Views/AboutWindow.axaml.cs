/*
 * A movable About dialog that reads the product name and version from this assembly's metadata. It
 * falls back to the assembly name when no product attribute is set.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace GarbeRen.Views
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            var assembly = typeof(AboutWindow).Assembly;
            ProductText.Text = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? assembly.GetName().Name;
            VersionText.Text = $"Version {assembly.GetName().Version}";
        }

        private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Dragging the title border moves the window.
            BeginMoveDrag(e);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
