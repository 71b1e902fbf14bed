using System.IO.Compression;
using System.Text;
using SelsaRa.App.Models;

namespace SelsaRa.App.Utils;

/// <summary>
/// Export and import of a .prohunt bundle: one SolraNex script together with the sounds it plays.
/// </summary>
public static class ProHuntBundle
{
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
        internal string EntryName { get; init; } = string.Empty;
        internal string Destination { get; init; } = string.Empty;
        internal long Length { get; init; }
    }

    /// <summary>What an import will add to the unit.</summary>
    public sealed class ImportPlan
    {
        public required string ScriptFileName { get; init; }
        public required string CategoryName { get; init; }
        public IReadOnlyList<ImportSound> Sounds { get; init; } = [];
        public int AddedCount { get; init; }
        public long NewBytes { get; init; }
        internal string BundlePath { get; init; } = string.Empty;
        internal string ScriptText { get; init; } = string.Empty;
    }

    /// <summary>A prepared import, or the reason the bundle can't be imported.</summary>
    public sealed class PrepareResult
    {
        public ImportPlan? Plan { get; init; }
        public string? Error { get; init; }
    }

    /// <summary>The script's sounds that are on the unit (script paths) and the ones that aren't.</summary>
    public static ExportPlan PlanExport(ConnectedDevice device, string scriptFileName)
    {
        var scriptPath = Path.Combine(device.SolraNexPath, scriptFileName);
        List<string> sounds = [], missing = [];
        long total = new FileInfo(scriptPath).Length;
        foreach (var value in ReadScript(File.ReadAllLines(scriptPath)).Where(c => c.Keyword == "SELECT_SOUND" && c.Value is not null)
                     .Select(c => c.Value!).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (device.ResolveScriptPath(value) is { } path && File.Exists(path))
            {
                sounds.Add(value);
                total += new FileInfo(path).Length;
            }
            else missing.Add(value);
        }
        return new ExportPlan { ScriptFileName = scriptFileName, Sounds = sounds, Missing = missing, TotalBytes = total };
    }

    /// <summary>Writes the bundle: the script at the top, each sound under its script path.</summary>
    public static void Export(ConnectedDevice device, ExportPlan plan, string destinationPath)
    {
        // File.Create replaces a bundle the user chose to overwrite.
        using var zip = new ZipArchive(File.Create(destinationPath), ZipArchiveMode.Create);
        zip.CreateEntryFromFile(Path.Combine(device.SolraNexPath, plan.ScriptFileName), plan.ScriptFileName);
        foreach (var sound in plan.Sounds)
        {
            var path = device.ResolveScriptPath(sound)!;
            zip.CreateEntryFromFile(path, sound.Replace('\\', '/'));
            device.CompletedCopies.Add(path);
        }
    }

    /// <summary>
    /// Reads a bundle and plans its import: its sounds go to the locked "ProHunt Imported" category, in a folder named after the script, and the
    /// script is pointed at them there. A sound already there with the same size is not copied again.
    /// </summary>
    public static PrepareResult Prepare(ConnectedDevice device, string bundlePath)
    {
        try
        {
            using var zip = ZipFile.OpenRead(bundlePath);
            var scriptEntry = zip.Entries.FirstOrDefault(e => e.FullName == e.Name && e.Name.EndsWith(".ph", StringComparison.OrdinalIgnoreCase));
            if (scriptEntry is null) return new PrepareResult { Error = "That bundle has no SolraNex script in it." };
            if (File.Exists(Path.Combine(device.SolraNexPath, scriptEntry.Name)))
                return new PrepareResult { Error = $"Your unit already has a script named \"{scriptEntry.Name}\". Rename or delete it first, then import again." };
            List<string> lines = [];
            using (var reader = new StreamReader(scriptEntry.Open()))
            {
                while (reader.ReadLine() is { } line) lines.Add(line);
            }
            var folder = Path.Combine(device.SoundsPath, ViewModels.PlaylistNodeViewModel.ProtectedFolderName, Path.GetFileNameWithoutExtension(scriptEntry.Name));
            var sounds = new Dictionary<string, ImportSound>(StringComparer.OrdinalIgnoreCase);
            var commands = ReadScript(lines).Select(c =>
            {
                if (c.Keyword != "SELECT_SOUND" || c.Value is null || c.Identifier is null
                    || zip.GetEntry(c.Value.Replace('\\', '/')) is not { } entry) return c;
                var destination = Path.Combine(folder, entry.Name);
                if (!sounds.ContainsKey(entry.FullName))
                {
                    bool present = File.Exists(destination) && new FileInfo(destination).Length == entry.Length;
                    sounds[entry.FullName] = new ImportSound
                    {
                        Name = entry.Name, PlanChange = present ? "already on your unit" : "added",
                        EntryName = entry.FullName, Destination = destination, Length = entry.Length,
                    };
                }
                return ScriptCommand.SelectSound(c.Identifier, device.ToScriptPath(destination)!);
            }).ToList();
            var added = sounds.Values.Where(s => s.PlanChange == "added").ToList();
            return new PrepareResult
            {
                Plan = new ImportPlan
                {
                    ScriptFileName = scriptEntry.Name, CategoryName = ViewModels.PlaylistNodeViewModel.ProtectedFolderName, Sounds = sounds.Values.ToList(),
                    AddedCount = added.Count, NewBytes = added.Sum(s => s.Length),
                    BundlePath = bundlePath, ScriptText = PhScriptFormat.Write(commands),
                },
            };
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return new PrepareResult { Error = $"That file can't be read as a Pro-Hunt bundle. ({ex.Message})" };
        }
    }

    /// <summary>Copies the plan's new sounds to the unit (progress in percent of their bytes), then writes the script.</summary>
    public static void Apply(ConnectedDevice device, ImportPlan plan, IProgress<int>? progress)
    {
        using var zip = ZipFile.OpenRead(plan.BundlePath);
        long copied = 0;
        foreach (var sound in plan.Sounds.Where(s => s.PlanChange == "added"))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(sound.Destination)!);
            using (var source = zip.GetEntry(sound.EntryName)!.Open())
            using (var target = new FileStream(sound.Destination, FileMode.Create, FileAccess.Write))
            {
                source.CopyTo(target);
                target.Flush(flushToDisk: true);
            }
            device.CompletedCopies.Add(sound.Destination);
            copied += sound.Length;
            progress?.Report(plan.NewBytes > 0 ? (int)(copied * 100 / plan.NewBytes) : 100);
        }
        Directory.CreateDirectory(device.SolraNexPath);
        DeviceFlush.WriteAllText(Path.Combine(device.SolraNexPath, plan.ScriptFileName), plan.ScriptText);
    }

    /// <summary>Adds the imported sounds to PlayList.txt under "ProHunt Imported", in a folder named after the script. Null when done.</summary>
    public static string? AddToPlaylist(ConnectedDevice device, ImportPlan plan)
    {
        var roots = PlaylistFileFormat.Parse(File.ReadAllLines(device.PlaylistPath, Encoding.Latin1)).ToList();
        var category = Folder(roots, plan.CategoryName);
        var sub = Folder(category.Children, Path.GetFileNameWithoutExtension(plan.ScriptFileName));
        foreach (var sound in plan.Sounds.Where(s => !sub.Children.Any(c => string.Equals(c.Name, s.Name, StringComparison.OrdinalIgnoreCase))))
        {
            sub.Children.Add(new PlaylistNode { Name = sound.Name, IsDirectory = false });
        }
        var text = new StringWriter();
        PlaylistFileFormat.Write(text, roots);
        DeviceFlush.WriteAllText(device.PlaylistPath, text.ToString(), Encoding.Latin1);
        return null;
    }

    private static PlaylistNode Folder(List<PlaylistNode> nodes, string name)
    {
        var folder = nodes.FirstOrDefault(n => n.IsDirectory && string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));
        if (folder is null) nodes.Add(folder = new PlaylistNode { Name = name, IsDirectory = true });
        return folder;
    }

    private static IEnumerable<ScriptCommand> ReadScript(IEnumerable<string> lines) => lines.Select(PhScriptFormat.ParseLine).OfType<ScriptCommand>();
}
