using Avalonia.Controls;
using TreeksLicensingLibrary2;

namespace GarbeRen.Views
{
    public partial class MainWindow : Window
    {
        public TreeksLicense tlli = new TreeksLicense("NordeLix PST to Office 365 Migration Tool");

        public MainWindow()
        {
            IsDemo = !tlli.IsLicensed;
            App.IsDemo = IsDemo;
            InitializeComponent();
            if (IsDemo)
                Title += " - Demo Mode";
        }

        /// <summary>No licence: the demo limits apply.</summary>
        public bool IsDemo { get; }

        /// <summary>Set when an activation asks the program to close (so it starts again licensed).</summary>
        public bool Exit { get; set; }
    }
}
