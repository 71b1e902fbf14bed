namespace SelsaRa.App.Utils;

/// <summary>
/// Findings from one fragmentation-check pass over the device's files.
/// </summary>
public sealed record FragmentationSummary(
    int FilesChecked,
    int InOnePiece,
    int InTwoToFourPieces,
    int InFiveOrMorePieces,
    int MostPieces,
    int LargeFilesChecked,
    int LargeFilesSplit,
    int Unreadable)
{
    /// <summary>
    /// Counts every file in more than one piece; unreadable files are kept separate and never
    /// included here.
    /// </summary>
    public int Fragmented => InTwoToFourPieces + InFiveOrMorePieces;
}
