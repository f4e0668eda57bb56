using System.Collections.ObjectModel;
using GarbeRen.Models;

namespace GarbeRen.ViewModels
{
    /// <summary>What MailView needs of a view that shows one tree per open PST.</summary>
    public interface IPstTreeView
    {
        ObservableCollection<TreeNode> Nodes { get; }
        Task PopulateTree(string pstFilePath);
    }

    public class MainWindowViewModel : ViewModelBase
    {
        #region Properties

        /// <summary>The open PST files.</summary>
        public ObservableCollection<string> PstFilePaths { get; } = new();
        public MailViewModel MailView { get; }
        public CalendarViewModel CalendarView { get; }
        public ContactViewModel ContactView { get; }
        // No task or note screen in this version: left unset.
        public IPstTreeView TaskView { get; }
        public IPstTreeView NoteView { get; }

        #endregion

        #region Constructor

        public MainWindowViewModel(MailViewModel mailView, CalendarViewModel calendarView, ContactViewModel contactView)
        {
            MailView = mailView;
            CalendarView = calendarView;
            ContactView = contactView;
        }

        #endregion
    }
}
