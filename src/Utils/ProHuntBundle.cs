using SelsaRa.App.Models;

namespace SelsaRa.App.Utils;

/// <summary>
/// Export and import of a .prohunt bundle: one SolraNex script together with the sounds it plays.
/// </summary>
public static class ProHuntBundle
{
    private const string Issue = "Current Playlist page (MenuBuilder): every job works";

    /// <summary>What an export would hold: the sounds found on the unit and the ones missing.</summary>
    public sealed class ExportPlan
    {
        public required string ScriptFileName { get; init; }
        public IReadOnlyList<string> Sounds { get; init; } = [];
        public IReadOnlyList<string> Missing { get; init; } = [];
        public long TotalBytes { get; init; }
    }

    /// <summary>One sound of a bundle being imported and what importing does to it.</summary>
    public sealed class ImportSound
    {
        public required string Name { get; init; }
        public required string PlanChange { get; init; }
    }

    /// <summary>What an import will add to the unit.</summary>
    public sealed class ImportPlan
    {
        public required string ScriptFileName { get; init; }
        public required string CategoryName { get; init; }
        public IReadOnlyList<ImportSound> Sounds { get; init; } = [];
        public int AddedCount { get; init; }
        public long NewBytes { get; init; }
    }

    /// <summary>A prepared import, or the reason the bundle can't be imported.</summary>
    public sealed class PrepareResult
    {
        public ImportPlan? Plan { get; init; }
        public string? Error { get; init; }
    }

    public static ExportPlan PlanExport(ConnectedDevice device, string scriptFileName) =>
        throw new NotImplementedException(Issue);

    public static void Export(ConnectedDevice device, ExportPlan plan, string destinationPath) =>
        throw new NotImplementedException(Issue);

    public static PrepareResult Prepare(ConnectedDevice device, string bundlePath) =>
        throw new NotImplementedException(Issue);

    public static void Apply(ConnectedDevice device, ImportPlan plan, IProgress<int>? progress) =>
        throw new NotImplementedException(Issue);

    public static string? AddToPlaylist(ConnectedDevice device, ImportPlan plan) =>
        throw new NotImplementedException(Issue);
}
