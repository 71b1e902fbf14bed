using CommunityToolkit.Mvvm.ComponentModel;

namespace SelsaRa.App.ViewModels;

/// <summary>
/// Common base for view models; ObservableObject supplies property-change notification.
/// </summary>
public class ViewModelBase : ObservableObject
{
}
