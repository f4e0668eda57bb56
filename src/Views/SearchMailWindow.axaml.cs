/*
 * A window with no logic beyond loading its XAML layout.
 */
using Avalonia.Controls;

namespace GarbeRen.Views
{
    public partial class SearchMailWindow : Window
    {
        public SearchMailWindow()
        {
            InitializeComponent();
        }
    }
}
