using Aspose.Email.Mapi;
using System.Collections.ObjectModel;

namespace GarbeRen.ViewModels
{
    /// <summary>
    /// The export of selected messages: SelectedExportWindow binds the destination path, its folder picker
    /// (DestinationPathFolder), the mailbox option and the folder name of ExportWindowViewModel; no PST tree is built.
    /// </summary>
    class SelectedExportViewModel : ExportWindowViewModel
    {
        #region Properties

        public List<MapiMessage> Messages { get; }

        #endregion

        #region Constructor

        public SelectedExportViewModel(List<MapiMessage> messages) : base(new ObservableCollection<string>())
        {
            Messages = messages;
        }

        #endregion
    }
}
