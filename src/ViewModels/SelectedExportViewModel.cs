using Aspose.Email.Mapi;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeRen.Helpers.Enums;

namespace GarbeRen.ViewModels
{
    public partial class SelectedExportViewModel : ViewModelBase
    {
        public SelectedExportViewModel(List<MapiMessage> messages) => Messages = messages;

        public List<MapiMessage> Messages { get; }

        [ObservableProperty]
        private string destinationPath;

        [ObservableProperty]
        private MailboxType selectedMailboxOption;

        [ObservableProperty]
        private string? archiveName;

        [RelayCommand]
        public async Task DestinationPathFolder()
        {
            if (App.TopLevel?.StorageProvider is not { } provider) return;
            var folders = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Select Destination Folder" });
            if (folders.Count > 0)
                DestinationPath = folders[0].Path.LocalPath;
        }
    }
}
