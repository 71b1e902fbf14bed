using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelsaRa.App.Models;
using SelsaRa.App.Services;

namespace SelsaRa.App.ViewModels;

/// <summary>
/// The Categories page: the card's category and sub-category folders with their sound counts,
/// re-read on every visit. Nothing is edited here, so <see cref="IsDirty"/> stays false and
/// <see cref="SaveCommand"/> exists only for the shell's eject and close checks.
/// </summary>
public partial class CategoriesViewModel : ViewModelBase
{
    private readonly IDeviceDetectionService _deviceDetection;

    public CategoriesViewModel(IDeviceDetectionService deviceDetection)
    {
        _deviceDetection = deviceDetection;
    }

    public ObservableCollection<CategoryFolderItem> Categories { get; } = [];

    public bool IsDirty => false;

    [ObservableProperty]
    private string _statusText = "";

    [RelayCommand]
    private async Task RefreshDeviceTreeAsync()
    {
        var device = _deviceDetection.CurrentDevice;
        IReadOnlyList<DeviceTreeNode> tree = device is null ? [] : await Task.Run(() => device.BuildTree());
        Categories.Clear();
        foreach (var node in tree.Where(n => n.IsDirectory))
        {
            Categories.Add(ToItem(node));
        }
        StatusText = device is null ? "Connect your unit to see its categories."
            : Categories.Count == 0 ? "Your unit has no category folders yet."
            : $"{Categories.Count} categories, {Categories.Sum(c => c.SoundCount)} sounds.";
    }

    private static CategoryFolderItem ToItem(DeviceTreeNode node) => new(
        node.Name,
        CountSounds(node),
        node.Children.Where(c => c.IsDirectory).Select(ToItem).ToList());

    /// <summary>Sound files anywhere under the folder.</summary>
    private static int CountSounds(DeviceTreeNode node) => node.Children.Sum(c => c.IsDirectory ? CountSounds(c) : 1);

    [RelayCommand]
    private Task SaveAsync() => Task.CompletedTask;
}
