using System.Text;
using SelsaRa.App.Models;

namespace SelsaRa.App.Utils;

/// <summary>
/// A rolled out plan ready to write: the season it's for, the knobs it was rolled with, and the
/// stages in tree order with their timing and volume already decided.
/// </summary>
public sealed class RollPlan
{
    public required RecipeSeason Season { get; init; }
    public required RollKnobs Knobs { get; init; }
    public List<PlannedStage> Stages { get; } = new();

    /// <summary>
    /// The total is the sum of stage seconds, so it can differ from the knobs' minutes.
    /// </summary>
    public int TotalSeconds => Stages.Sum(s => s.Seconds);

    /// <summary>
    /// The rolled plan, stage by stage, for the dialog's readout. The timings and volumes are
    /// flagged as placeholders.
    /// </summary>
    public string ToText()
    {
        // Formats minutes and zero-padded seconds. Example: 125 becomes "2:05".
        static string clock(int seconds) => $"{seconds / 60}:{seconds % 60:00}";

        var sb = new StringBuilder();
        sb.AppendLine($"Roll: {Season.Label}");
        sb.AppendLine($"Stand of about {Knobs.TotalMinutes} min, {Knobs.Terrain.ToString().ToLowerInvariant()} terrain, seed {Knobs.Seed}.");
        sb.AppendLine("(All timings and volumes are placeholder ranges, not facts.)");
        sb.AppendLine();
        int n = 1;
        foreach (var p in Stages)
        {
            sb.AppendLine($"{n++}. {p.Stage.Action}");
            sb.AppendLine($"   {clock(p.Seconds)} total, volume {p.VolumePercent}% (level {p.VolumeLevel}); {p.PoolOnUnit} of {p.PoolSize} pool sounds are on your unit");
            if (p.Note is not null) sb.AppendLine($"   Note: {p.Note}");
            if (p.NotOnUnit.Count > 0) sb.AppendLine($"   Not on your unit ({p.NotOnUnit.Count}): {string.Join(", ", p.NotOnUnit)}");
            for (int k = 0; k < p.Sounds.Count; k++)
            {
                var plannedSound = p.Sounds[k];
                // Each sound shows an equal share of the stage, the remainder spread one second at
                // a time over the first sounds. Example: 100 s over 3 sounds shows 0:34, 0:33, 0:33.
                int shared = p.Seconds / p.Sounds.Count + (k < p.Seconds % p.Sounds.Count ? 1 : 0);
                string flag = plannedSound.Entry.ClassificationReview ? "  [catalog category differs from the guide]" : string.Empty;
                sb.AppendLine($"   - {plannedSound.Entry.DisplayName} ({clock(shared)}){flag}");
                sb.AppendLine($"       {plannedSound.ScriptPath}");
            }
            sb.AppendLine();
        }
        sb.AppendLine($"Total about {clock(TotalSeconds)}.");
        return sb.ToString();
    }
}
