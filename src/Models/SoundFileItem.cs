/*
 * Describes one file or folder entry in a sound listing. Only IsPlaying notifies on change, since
 * every other property is set once at creation.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SelsaRa.App.Models;

public partial class SoundFileItem : ObservableObject
{
    public required string FileName { get; init; }
    public required string FullPath { get; init; }
    public string SizeText { get; init; } = "";
    public bool NeedsConversion { get; init; }
    [ObservableProperty]
    private bool _isPlaying;

    public bool IsFolder { get; init; }
    public string ModifiedText { get; init; } = "";

    /// <summary>
    /// Computed from IsFolder, which can't change after creation.
    /// </summary>
    public bool IsFile => !IsFolder;

    public string ConvertToolTip { get; init; } = "Click to convert";
}
