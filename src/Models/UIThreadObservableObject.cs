using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel;

namespace GarbeRen.Models
{
    /// <summary>
    /// An observable object whose changes are raised on the UI thread: the bulk migration changes its rows
    /// and its view model from the worker threads.
    /// </summary>
    public class UIThreadObservableObject : ObservableObject
    {
        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (Dispatcher.UIThread.CheckAccess())
                base.OnPropertyChanged(e);
            else
                Dispatcher.UIThread.Post(() => base.OnPropertyChanged(e));
        }
    }
}
