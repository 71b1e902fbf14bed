/*
 * Shows the platform's folder, open-file and save-file pickers through the desktop main window's
 * storage provider and returns local file-system paths. Each picker reads the provider once and
 * turns an optional start folder into a storage folder through StartAsync. It returns null when
 * the user cancels or the picked item has no local path. Extensions pass through Pattern, so
 * callers may give them with or without a leading dot or asterisk.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace SelsaRa.App.Services;

/// <summary>The platform's folder, open and save pickers, through the main window's StorageProvider.</summary>
public sealed class FolderPickerService : IFolderPickerService
{
    /// <summary>
    /// Looked up on every use rather than cached, so it follows whichever window is the main window
    /// at call time. Outside a classic desktop lifetime, or before the main window exists, it
    /// throws instead of returning null.
    /// </summary>
    private static IStorageProvider Storage =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.StorageProvider
        ?? throw new InvalidOperationException("The main window isn't open.");

    public async Task<string?> PickFolderAsync(string title, string? startFolderPath = null)
    {
        // Read once into a local so the picker and the start-folder lookup use the same provider.
        var storage = Storage;
        var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            SuggestedStartLocation = await StartAsync(storage, startFolderPath),
        });
        // A cancel gives an empty list, so FirstOrDefault yields null; TryGetLocalPath also gives
        // null for an item with no local path.
        return folders.FirstOrDefault()?.TryGetLocalPath();
    }

    public async Task<string?> PickFileAsync(string title, string? startFolderPath = null,
        IReadOnlyList<string>? extensionFilter = null, string filterName = "Sound files")
    {
        var storage = Storage;
        // A null filter leaves FileTypeFilter null, so every file is shown. Otherwise each
        // extension becomes one pattern under a single named type; e.g. [".wav", "mp3"] gives
        // "*.wav" and "*.mp3".
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            SuggestedStartLocation = await StartAsync(storage, startFolderPath),
            FileTypeFilter = extensionFilter is null
                ? null
                : new[] { new FilePickerFileType(filterName) { Patterns = extensionFilter.Select(Pattern).ToList() } },
        });
        return files.FirstOrDefault()?.TryGetLocalPath();
    }

    public async Task<string?> PickSaveFileAsync(string title, string suggestedFileName, string extension,
        string filterName, string? startFolderPath = null)
    {
        var storage = Storage;
        // DefaultExtension takes the bare extension while the type choice takes a glob: "*.wav"
        // gives "wav" for the one and "*.wav" for the other.
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedFileName,
            DefaultExtension = extension.TrimStart('*', '.'),
            SuggestedStartLocation = await StartAsync(storage, startFolderPath),
            FileTypeChoices = new[] { new FilePickerFileType(filterName) { Patterns = new[] { Pattern(extension) } } },
        });
        // The save picker returns a single file or null, so there is no list to take the first of.
        return file?.TryGetLocalPath();
    }

    // ".wav", "wav" and "*.wav" all become the pattern "*.wav".
    private static string Pattern(string extension) => "*." + extension.TrimStart('*', '.');

    /// <summary>
    /// A null, empty or missing path gives null, which lets the platform choose where the picker
    /// opens. The existence check keeps the provider from being asked for a folder that isn't on
    /// disk.
    /// </summary>
    private static async Task<IStorageFolder?> StartAsync(IStorageProvider storage, string? path) =>
        string.IsNullOrEmpty(path) || !Directory.Exists(path) ? null : await storage.TryGetFolderFromPathAsync(path);
}
