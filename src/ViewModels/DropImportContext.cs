namespace SelsaRa.App.ViewModels;

/// <summary>
/// State shared by every file of one add or drop: progress and the unit's file limit.
/// </summary>
public sealed class DropImportContext
{
    public int Total { get; init; }

    public int Processed { get; set; }

    /// <summary>Sound files on the unit, counting those this add has copied so far.</summary>
    public int FilesOnUnit { get; set; }

    public int MaxFiles { get; init; }
}
