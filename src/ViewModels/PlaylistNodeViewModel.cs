using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelsaRa.App.Models;

namespace SelsaRa.App.ViewModels;

/// <summary>
/// One row of the Current Playlist: a category (with children) or a sound.
/// </summary>
public partial class PlaylistNodeViewModel : ObservableObject
{
    /// <summary>Top-level folder that imported SolraNex scripts play from; it and everything in it is locked.</summary>
    public const string ProtectedFolderName = "ProHunt Imported";

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isExpanded;

    public PlaylistNodeViewModel(PlaylistNode node, bool isExpanded, PlaylistNodeViewModel? parent)
    {
        Name = node.Name;
        IsDirectory = node.IsDirectory;
        IsUnresolved = node.IsUnresolved;
        Parent = parent;
        _isExpanded = isExpanded;
        Children = new ObservableCollection<PlaylistNodeViewModel>(
            node.Children.Select(child => new PlaylistNodeViewModel(child, isExpanded, this)));
    }

    public string Name { get; }

    public bool IsDirectory { get; }

    public bool IsUnresolved { get; }

    public PlaylistNodeViewModel? Parent { get; }

    public ObservableCollection<PlaylistNodeViewModel> Children { get; }

    /// <summary>Path relative to the unit's sounds folder, e.g. "Calls/Coyote/Howl.wav".</summary>
    public string FullPath => Parent is null ? Name : Path.Combine(Parent.FullPath, Name);

    public bool IsProtected => Parent is null
        ? IsDirectory && string.Equals(Name, ProtectedFolderName, StringComparison.OrdinalIgnoreCase)
        : Parent.IsProtected;

    [RelayCommand]
    private void ToggleExpanded() => IsExpanded = !IsExpanded;

    public PlaylistNode ToModel() => new()
    {
        Name = Name,
        IsDirectory = IsDirectory,
        IsUnresolved = IsUnresolved,
        Children = Children.Select(child => child.ToModel()).ToList()
    };
}
