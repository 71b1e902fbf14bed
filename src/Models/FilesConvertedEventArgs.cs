namespace SelsaRa.App.Models;

/// <summary>
/// Raised after sound files were converted in place; lists the paths the conversion produced.
/// </summary>
public sealed class FilesConvertedEventArgs(IReadOnlyList<string> convertedFilePaths) : EventArgs
{
    public IReadOnlyList<string> ConvertedFilePaths { get; } = convertedFilePaths;
}
