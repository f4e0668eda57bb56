/*
 * Common base giving view models ObservableObject's property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarbeRen.ViewModels
{
    public class ViewModelBase : ObservableObject
    {
    }
}
