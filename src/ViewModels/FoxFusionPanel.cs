/*
 * Holds ready-to-bind display values for one pitch panel. IsHighlighted swaps the title's
 * foreground and background and dims the bar when false. Pitch is turned into horizontal offsets
 * along a bar of 25-wide cells.
 */
using System.Globalization;
using Avalonia.Media;

namespace SelsaRa.App.ViewModels;

public sealed class FoxFusionSegment
{
    public required IBrush Fill { get; init; }
}

public sealed class FoxFusionPanel
{
    public const double BarWidth = 525;
    public const double CellWidth = 25;

    public required string Title { get; init; }
    public required bool IsHighlighted { get; init; }
    public required IBrush Accent { get; init; }
    public IBrush TitleForeground => IsHighlighted ? Brushes.Black : Accent;
    public IBrush TitleBackground => IsHighlighted ? Accent : Brushes.Transparent;
    public required string SoundName { get; init; }
    public required string MuteText { get; init; }
    public required string VolumeText { get; init; }
    public required bool HasSound { get; init; }
    public required int Pitch { get; init; }
    public string PitchText => Pitch.ToString(CultureInfo.InvariantCulture);
    public required IReadOnlyList<FoxFusionSegment> Segments { get; init; }
    public double BarOpacity => IsHighlighted ? 1.0 : 0.55;
    /// <summary>
    /// Pitch is shifted by 10 cells and centred with 0.5. For example, pitch 0 gives 10.5 * 25 - 20
    /// = 242.5. Pitch -10 centres on the first cell, and 21 cells fill BarWidth.
    /// </summary>
    public double MarkerLeft => (Pitch + 10 + 0.5) * CellWidth - 20;
    /// <summary>
    /// The same cell centre as the marker, moved 30 further left, so pitch 0 gives 212.5.
    /// </summary>
    public double NumberLeft => (Pitch + 10 + 0.5) * CellWidth - 50;
}
