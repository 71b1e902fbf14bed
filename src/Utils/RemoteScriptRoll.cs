using System.Text.Json;
using Avalonia.Platform;
using SelsaRa.App.Models;

namespace SelsaRa.App.Utils;

/// <summary>
/// Knobs for a roll: how long the stand runs, the terrain it's played in, and the seed the roll
/// is drawn with. A seed that isn't set is drawn at random.
/// </summary>
public sealed class RollKnobs
{
    public int TotalMinutes { get; init; } = 20;
    public RollTerrain Terrain { get; init; } = RollTerrain.Mixed;
    /// <summary>
    /// Drawn once per instance, from 1000 up to 99999, unless set in the initialiser.
    /// </summary>
    public int Seed { get; init; } = Random.Shared.Next(1000, 100000);

    /// <summary>
    /// Terrain tilts the soundscape without changing what's in it: open ground plays louder,
    /// woods play quieter.
    /// </summary>
    public (int Min, int Max) VolumePercent => Terrain switch
    {
        RollTerrain.Open => (65, 90),
        RollTerrain.Woods => (35, 60),
        _ => (50, 75),
    };

    /// <summary>
    /// How much a stage's role weighs when its seconds are shared out.
    /// </summary>
    public double TimeWeight(string role) => role switch
    {
        "adult_fights" => 0.5,
        "social" or "social_breeding" => 0.6,
        "prey_distress" or "fawn_distress" => 1.4,
        _ => 1.0,
    };

    /// <summary>The fewest seconds a sound is given.</summary>
    public int MinSecondsPerSound => 20;
}

/// <summary>
/// One sound the plan will play, with its path in the script and its file extension.
/// </summary>
public sealed record PlannedSound(RecipeSoundEntry Entry, string ScriptPath, string Extension);

/// <summary>
/// One stage of the plan after its seconds and volume have been decided.
/// </summary>
public sealed class PlannedStage
{
    public required RecipeStage Stage { get; init; }
    public List<PlannedSound> Sounds { get; } = new();
    public int Seconds { get; set; }
    public int VolumeLevel { get; set; }
    public int VolumePercent { get; set; }
    /// <summary>
    /// PoolSize counts the stage's whole pool, including titles missing from the unit.
    /// </summary>
    public int PoolSize { get; set; }
    /// <summary>How many of the pool's titles the unit actually has, out of <see cref="PoolSize"/>.</summary>
    public int PoolOnUnit { get; set; }
    /// <summary>A note shown under the stage in the plan's text.</summary>
    public string? Note { get; set; }

    /// <summary>The pool's titles the unit doesn't have, named for the plan's text.</summary>
    public List<string> NotOnUnit { get; } = new();
}

/// <summary>
/// Rolls a plan from the recipes shipped with the program (<c>assets/roll-recipes.json</c>).
/// </summary>
public static class RemoteScriptRoll
{
    public static IReadOnlyList<RecipeSeason> LoadSeasons()
    {
        using var stream = AssetLoader.Open(new Uri("avares://SelsaRa.App/assets/roll-recipes.json"));
        return JsonSerializer.Deserialize<List<RecipeSeason>>(stream) ?? [];
    }

    /// <summary>
    /// Draws with the knobs' seed: a season, then for each stage its share of the minutes (weighed by
    /// its role), a volume in the terrain's range, and sounds from the part of its pool the unit has,
    /// as many as the stage's seconds give <see cref="RollKnobs.MinSecondsPerSound"/> each.
    /// </summary>
    public static RollPlan Roll(IReadOnlyList<RecipeSeason> seasons, RollKnobs knobs, ConnectedDevice? device)
    {
        var random = new Random(knobs.Seed);
        var plan = new RollPlan { Season = seasons[random.Next(seasons.Count)], Knobs = knobs };
        double weights = plan.Season.Stages.Sum(s => knobs.TimeWeight(s.Role));
        var (minVolume, maxVolume) = knobs.VolumePercent;
        foreach (var stage in plan.Season.Stages)
        {
            var planned = new PlannedStage { Stage = stage, PoolSize = stage.Pool.Count };
            planned.Seconds = Math.Max(knobs.MinSecondsPerSound, (int)Math.Round(knobs.TotalMinutes * 60 * knobs.TimeWeight(stage.Role) / weights));
            planned.VolumePercent = random.Next(minVolume, maxVolume + 1);
            planned.VolumeLevel = (int)Math.Round(planned.VolumePercent * ScriptCommand.MaxVolume / 100.0);
            var onUnit = new List<PlannedSound>();
            foreach (var entry in stage.Pool)
            {
                if (Find(device, entry) is { } found) onUnit.Add(found);
                else planned.NotOnUnit.Add(entry.DisplayName);
            }
            planned.PoolOnUnit = onUnit.Count;
            planned.Sounds.AddRange(onUnit.OrderBy(_ => random.Next()).Take(Math.Max(1, planned.Seconds / knobs.MinSecondsPerSound)));
            if (onUnit.Count == 0) planned.Note = "None of this stage's sounds are on your unit.";
            plan.Stages.Add(planned);
        }
        return plan;
    }

    /// <summary>The entry's sound on the unit, in the first of the unit's formats it is there in.</summary>
    private static PlannedSound? Find(ConnectedDevice? device, RecipeSoundEntry entry) =>
        device?.Profile.PreferredAudioExtensions.Select(extension => entry.Path + extension)
            .FirstOrDefault(scriptPath => device.ResolveScriptPath(scriptPath) is { } path && File.Exists(path)) is { } found
            ? new PlannedSound(entry, found, Path.GetExtension(found))
            : null;
}
