using System.Collections.Generic;

namespace SelsaRa.App.Utils;

/// <summary>
/// The predicted OrderedList.txt lines, the number of Playlist.txt lines, and the
/// 1-based playlist line where prediction stopped, if it did.
/// </summary>
public sealed record OrderedListPrediction(IReadOnlyList<string> Lines, int PlaylistLines, int? StoppedAtPlaylistLine);
