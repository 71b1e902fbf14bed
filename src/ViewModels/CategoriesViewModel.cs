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
            : $"{Categories.Count} categories, {Categories.Sum(c => c.SoundCount + c.SubCategories.Sum(s => s.SoundCount))} sounds.";
    }

    private static CategoryFolderItem ToItem(DeviceTreeNode node) => new(
        node.Name,
        node.Children.Count(c => !c.IsDirectory),
        node.Children.Where(c => c.IsDirectory).Select(ToItem).ToList());

    [RelayCommand]
    private Task SaveAsync() => Task.CompletedTask;
}
