namespace SelsaRa.App.Models;

/// <summary>
/// Raised after sound files were converted in place.
/// </summary>
public sealed class FilesConvertedEventArgs : EventArgs;
