using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelsaRa.App.Models;

namespace SelsaRa.App.ViewModels;

/// <summary>
/// One row of the unit's folder tree on the Current Playlist page.
/// </summary>
public partial class DeviceTreeNodeViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isPlaying;

    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    private bool _isChecked;

    public DeviceTreeNodeViewModel(DeviceTreeNode node)
    {
        Name = node.Name;
        IsDirectory = node.IsDirectory;
        FullPath = node.FullPath;
        Children = node.Children.Select(child => new DeviceTreeNodeViewModel(child)).ToList();
    }

    public string Name { get; }

    public bool IsDirectory { get; }

    /// <summary>Host path of the file or folder on the mounted card.</summary>
    public string FullPath { get; }

    public IReadOnlyList<DeviceTreeNodeViewModel> Children { get; }

    [RelayCommand]
    private void ToggleExpanded() => IsExpanded = !IsExpanded;
}
