namespace SelsaRa.App.ViewModels;

/// <summary>
/// State shared by every file of one add or drop: the unit's file limit.
/// </summary>
public sealed class DropImportContext
{
    /// <summary>Sound files on the unit, counting those this add has copied so far.</summary>
    public int FilesOnUnit { get; set; }

    public int MaxFiles { get; init; }
}
