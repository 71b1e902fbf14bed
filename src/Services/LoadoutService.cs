/*
 * Manages loadouts, saved card copies kept as folders under one root. It lists, saves from a
 * connected device, renames, deletes and prunes them, and moves them in and out of zip files. A
 * folder's facts come from its loadout.json manifest when present, or else from Measure counting
 * its contents. Save and import write only into a fresh folder and, when cancelled or failing,
 * remove it through DeletePartial. Expected I/O failures come back as messages or result records.
 * PruneAutoSavedAsync lets delete errors reach its caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Services;

/// <summary>
/// Loadouts are folders under the destination root, each a card copy made by IBackupService plus a
/// loadout.json manifest. Folders without a manifest (older backups) are listed from their contents.
/// </summary>
public sealed class LoadoutService(IBackupService backupService) : ILoadoutService
{
    /// <summary>
    /// Indented output keeps loadout.json readable; reading uses the same options, so property
    /// names match in both directions.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// The platform's invalid file-name characters plus the ones Windows forbids, so a name
    /// accepted here is a usable folder name on any platform; Distinct drops the overlap.
    /// </summary>
    private static readonly char[] InvalidNameChars =
        Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '/', '\\', '|', '?', '*']).Distinct().ToArray();

    /// <summary>
    /// Runs on the thread pool because it reads every folder. A missing root gives an empty list
    /// rather than an error.
    /// </summary>
    public Task<IReadOnlyList<LoadoutInfo>> ListAsync(string destinationRoot) => Task.Run<IReadOnlyList<LoadoutInfo>>(() =>
    {
        if (!Directory.Exists(destinationRoot))
        {
            return [];
        }

        List<LoadoutInfo> loadouts = [];
        foreach (var folder in Directory.EnumerateDirectories(destinationRoot))
        {
            try
            {
                // A folder whose manifest or contents can't be read is logged and left out, so one
                // bad folder doesn't hide the rest.
                loadouts.Add(ReadInfo(folder));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                ErrorLog.Write("Loadouts: couldn't read " + folder, ex);
            }
        }

        // Newest first by Created: the manifest's date, or the folder's creation time when there
        // is no manifest. PruneAutoSavedAsync depends on this order.
        return loadouts.OrderByDescending(l => l.Created).ToList();
    });

    /// <summary>
    /// Returns null for a usable name, otherwise the message to show. The rules run in order and
    /// the first one broken decides the message; e.g. "a/b." gets the character message, not the
    /// trailing-dot one.
    /// </summary>
    public string? ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "Enter a name for the loadout.";
        }

        if (name.IndexOfAny(InvalidNameChars) >= 0)
        {
            return "A loadout name can't contain any of these characters: < > : \" / \\ | ? *";
        }

        // Windows drops trailing dots and spaces from folder names, so such a name wouldn't
        // survive as typed; "." and ".." are named separately for clarity.
        if (name is "." or ".." || name.EndsWith('.') || name.EndsWith(' '))
        {
            return "A loadout name can't end with a dot or a space.";
        }

        // Length counts UTF-16 code units; exactly 100 passes.
        return name.Length > 100 ? "A loadout name can be at most 100 characters long." : null;
    }

    public async Task<LoadoutSaveResult> SaveAsync(
        ConnectedDevice device,
        string destinationRoot,
        string folderName,
        string displayName,
        string? note,
        bool isAutoSaved,
        IProgress<BackupProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        var folder = Path.Combine(destinationRoot, folderName);
        // An existing folder with that name is refused before anything is written, so a save never
        // mixes into another loadout and DeletePartial never touches an older one.
        if (Directory.Exists(folder))
        {
            return new LoadoutSaveResult(false, false, folder, 0, 0, [$"A loadout named \"{folderName}\" already exists."]);
        }

        try
        {
            await backupService.RunToFolderAsync(device, folder, progress, cancellationToken);
            // Measured after the backup finishes, so the manifest describes what was actually
            // copied.
            var manifest = Measure(folder);
            manifest.Name = displayName;
            manifest.Note = note;
            manifest.Created = DateTime.Now;
            // The model is stored as the enum's name text.
            manifest.Model = device.Profile.Model.ToString();
            manifest.IsAutoSaved = isAutoSaved;
            WriteManifest(folder, manifest);
            // Subtracts one for the loadout.json just written, so the count covers card files
            // only.
            var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Count() - 1;
            return new LoadoutSaveResult(true, false, folder, files, manifest.SizeBytes, []);
        }
        catch (OperationCanceledException)
        {
            // Safe to remove in full only because the existence check above proved this call
            // created the folder.
            DeletePartial(folder);
            return new LoadoutSaveResult(false, true, folder, 0, 0, []);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Loadouts: save", ex);
            DeletePartial(folder);
            return new LoadoutSaveResult(false, false, folder, 0, 0, [ex.Message]);
        }
    }

    /// <summary>
    /// Returns null on success or an error message; both the folder name and the manifest's Name
    /// change.
    /// </summary>
    public Task<string?> RenameAsync(string destinationRoot, LoadoutInfo loadout, string newName) => Task.Run(() =>
    {
        try
        {
            var folder = loadout.FolderPath;
            var target = Path.Combine(destinationRoot, newName);
            // Full paths are compared exactly; when they match, only the manifest is rewritten.
            if (!string.Equals(Path.GetFullPath(folder), Path.GetFullPath(target), StringComparison.Ordinal))
            {
                // A case-only rename such as "Gig" to "gig" finds the target present on a
                // case-insensitive disk. Comparing ignoring case lets that move go ahead instead
                // of reporting a clash.
                if (Directory.Exists(target) && !string.Equals(folder, target, StringComparison.OrdinalIgnoreCase))
                {
                    return $"A loadout named \"{newName}\" already exists.";
                }

                Directory.Move(folder, target);
                folder = target;
            }

            // A folder without a manifest gets one built from the listed info, so the new name
            // survives the next listing.
            var manifest = ReadManifest(folder) ?? ToManifest(loadout);
            manifest.Name = newName;
            WriteManifest(folder, manifest);
            return (string?)null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            ErrorLog.Write("Loadouts: rename", ex);
            return ex.Message;
        }
    });

    public Task<string?> DeleteAsync(string destinationRoot, LoadoutInfo loadout) => Task.Run(() =>
    {
        try
        {
            // Recursive, so the card copy and its manifest go together.
            Directory.Delete(loadout.FolderPath, recursive: true);
            return (string?)null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Loadouts: delete", ex);
            return ex.Message;
        }
    });

    public async Task PruneAutoSavedAsync(string destinationRoot, int keep, string? protectedFolderPath)
    {
        // ListAsync returns newest first, so skipping keep leaves the keep newest auto-saved
        // loadouts. E.g. five auto-saves with keep 3 delete the two oldest. Loadouts saved by hand
        // are neither counted nor touched.
        var autoSaved = (await ListAsync(destinationRoot)).Where(l => l.IsAutoSaved).ToList();
        foreach (var loadout in autoSaved.Skip(keep))
        {
            // The protected folder survives even when it falls past keep; the comparison resolves
            // full paths and ignores case.
            if (protectedFolderPath is null
                || !string.Equals(Path.GetFullPath(loadout.FolderPath), Path.GetFullPath(protectedFolderPath), StringComparison.OrdinalIgnoreCase))
            {
                // Not caught here, so the first delete that fails stops the pruning and reaches
                // the caller.
                Directory.Delete(loadout.FolderPath, recursive: true);
            }
        }
    }

    public string? ShowInFolder(string folderPath)
    {
        try
        {
            // UseShellExecute hands the folder path to the operating system's shell to open; the
            // returned process handle is disposed at once.
            using var process = Process.Start(new ProcessStartInfo(folderPath) { UseShellExecute = true });
            return null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            // The message still gives the path so the user can go there by hand.
            return $"The folder couldn't be opened ({ex.Message}). It is here: {folderPath}";
        }
    }

    public Task<LoadoutOperationResult> ExportAsync(
        LoadoutInfo loadout,
        string zipPath,
        IProgress<BackupProgress>? progress,
        CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        try
        {
            // A folder without a manifest gets one first, so the archive passes
            // InspectArchiveAsync, which requires loadout.json.
            if (!File.Exists(Path.Combine(loadout.FolderPath, LoadoutManifest.FileName)))
            {
                WriteManifest(loadout.FolderPath, ToManifest(loadout));
            }

            var files = Directory.EnumerateFiles(loadout.FolderPath, "*", SearchOption.AllDirectories).ToList();
            // ZipArchiveMode.Create can't open a file that already exists, so any old zip is
            // removed first; File.Delete does nothing when there is none.
            File.Delete(zipPath);
            using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                for (var i = 0; i < files.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Percent before adding file i; with 4 files it reports 0, 25, 50 and 75, then
                    // 100 after the loop. With no files the loop doesn't run, so there is no
                    // division by zero.
                    progress?.Report(new BackupProgress(i * 100 / files.Count, $"Adding {Path.GetFileName(files[i])}…"));
                    // Entry names are relative and use forward slashes, as zip expects, so
                    // Sounds\a.wav becomes Sounds/a.wav.
                    var entryName = Path.GetRelativePath(loadout.FolderPath, files[i]).Replace(Path.DirectorySeparatorChar, '/');
                    archive.CreateEntryFromFile(files[i], entryName);
                }
            }

            progress?.Report(new BackupProgress(100, "Done"));
            return new LoadoutOperationResult(true, false, string.Empty, loadout.Name);
        }
        catch (OperationCanceledException)
        {
            // The using block has closed the archive by the time this runs, so the partial zip can
            // be removed.
            File.Delete(zipPath);
            return new LoadoutOperationResult(false, true, string.Empty, loadout.Name);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Loadouts: export", ex);
            return new LoadoutOperationResult(false, false, ex.Message, loadout.Name);
        }
    });

    public Task<LoadoutArchiveInspection> InspectArchiveAsync(string zipPath) => Task.Run(() =>
    {
        try
        {
            using var archive = ZipFile.OpenRead(zipPath);
            // Only a loadout.json at the archive root counts; copies inside subfolders don't.
            var entry = archive.GetEntry(LoadoutManifest.FileName);
            if (entry is null)
            {
                return LoadoutArchiveInspection.Invalid("This file isn't a loadout: it has no " + LoadoutManifest.FileName + ".");
            }

            LoadoutManifest? manifest;
            using (var stream = entry.Open())
            {
                manifest = JsonSerializer.Deserialize<LoadoutManifest>(stream, JsonOptions);
            }

            // A JSON null document deserializes to null and is reported as empty.
            return manifest is null
                ? LoadoutArchiveInspection.Invalid("The loadout's " + LoadoutManifest.FileName + " is empty.")
                : new LoadoutArchiveInspection(true, string.Empty, manifest.Name, manifest.Note, manifest.Model,
                    manifest.SoundFileCount, manifest.CategoryCount, manifest.SolraNexFileCount, manifest.HasPlaylist, manifest.SizeBytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            return LoadoutArchiveInspection.Invalid("This file couldn't be read as a loadout: " + ex.Message);
        }
    });

    public async Task<LoadoutOperationResult> ImportAsync(
        string zipPath,
        string destinationRoot,
        IProgress<BackupProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        var inspection = await InspectArchiveAsync(zipPath);
        if (!inspection.IsValid)
        {
            return new LoadoutOperationResult(false, false, inspection.Error, string.Empty);
        }

        // The display name becomes a folder name: each invalid character turns into '_', then
        // outer spaces and trailing dots are removed. E.g. "Show: Final." gives "Show_ Final".
        var baseName = new string(inspection.Name.Select(c => InvalidNameChars.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        if (baseName.Length == 0)
        {
            // A name that empties out falls back to the zip's file name without its extension.
            baseName = Path.GetFileNameWithoutExtension(zipPath);
        }

        var folder = Path.Combine(destinationRoot, baseName);
        // Tries " (2)", " (3)" and so on until the name is free, so an import always writes into a
        // new folder.
        for (var n = 2; Directory.Exists(folder); n++)
        {
            folder = Path.Combine(destinationRoot, $"{baseName} ({n})");
        }

        return await Task.Run(() =>
        {
            try
            {
                // The trailing separator makes the prefix check below match only paths inside this
                // folder, not a sibling such as "Gig2" that starts with "Gig".
                var root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
                using var archive = ZipFile.OpenRead(zipPath);
                // Entries with an empty Name are directory entries; folders are created from the
                // file paths instead.
                var entries = archive.Entries.Where(e => e.Name.Length > 0).ToList();
                for (var i = 0; i < entries.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    progress?.Report(new BackupProgress(i * 100 / entries.Count, $"Extracting {entries[i].Name}…"));
                    // GetFullPath collapses any ".." segments, so the check below sees where the
                    // file would really go.
                    var destination = Path.GetFullPath(Path.Combine(root, entries[i].FullName));
                    // An entry that would land outside the new folder is skipped.
                    if (!destination.StartsWith(root, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    // With overwrite off, a second entry for the same path throws IOException,
                    // which ends the import and removes the folder.
                    entries[i].ExtractToFile(destination, overwrite: false);
                }

                progress?.Report(new BackupProgress(100, "Done"));
                return new LoadoutOperationResult(true, false, string.Empty, inspection.Name);
            }
            catch (OperationCanceledException)
            {
                // folder was chosen as a free name, so removing it takes nothing that existed
                // before the import.
                DeletePartial(folder);
                return new LoadoutOperationResult(false, true, string.Empty, inspection.Name);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                ErrorLog.Write("Loadouts: import", ex);
                DeletePartial(folder);
                return new LoadoutOperationResult(false, false, ex.Message, inspection.Name);
            }
        });
    }

    // A save or import that stops part-way leaves no folder behind: listed, it would load as a loadout missing files.
    private static void DeletePartial(string folder)
    {
        try
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Loadouts: couldn't remove the unfinished " + folder, ex);
        }
    }

    /// <summary>
    /// A manifest's values are used as stored. Only when it is missing are the counts measured and
    /// the name and date taken from the folder. The last LoadoutInfo argument tells callers which
    /// case applied.
    /// </summary>
    private static LoadoutInfo ReadInfo(string folder)
    {
        var manifest = ReadManifest(folder);
        var hasManifest = manifest is not null;
        if (manifest is null)
        {
            manifest = Measure(folder);
            manifest.Name = Path.GetFileName(folder);
            manifest.Created = Directory.GetCreationTime(folder);
        }

        return new LoadoutInfo(folder, manifest.Name, manifest.Note ?? string.Empty, manifest.Created, manifest.Model,
            manifest.SoundFileCount, manifest.CategoryCount, manifest.SolraNexFileCount, manifest.HasPlaylist,
            manifest.SizeBytes, manifest.IsAutoSaved, hasManifest);
    }

    private static LoadoutManifest? ReadManifest(string folder)
    {
        var path = Path.Combine(folder, LoadoutManifest.FileName);
        // A file holding JSON null yields null, and callers treat that like a missing manifest.
        return File.Exists(path) ? JsonSerializer.Deserialize<LoadoutManifest>(File.ReadAllText(path), JsonOptions) : null;
    }

    /// <summary>
    /// Replaces any existing manifest in full.
    /// </summary>
    private static void WriteManifest(string folder, LoadoutManifest manifest) =>
        File.WriteAllText(Path.Combine(folder, LoadoutManifest.FileName), JsonSerializer.Serialize(manifest, JsonOptions));

    /// <summary>
    /// An empty note maps back to null, the reverse of ReadInfo turning a null note into an empty
    /// one.
    /// </summary>
    private static LoadoutManifest ToManifest(LoadoutInfo loadout) => new()
    {
        Name = loadout.Name,
        Note = loadout.Note.Length == 0 ? null : loadout.Note,
        Created = loadout.Created,
        Model = loadout.Model,
        SoundFileCount = loadout.SoundFileCount,
        CategoryCount = loadout.CategoryCount,
        SolraNexFileCount = loadout.SolraNexFileCount,
        HasPlaylist = loadout.HasPlaylist,
        SizeBytes = loadout.SizeBytes,
        IsAutoSaved = loadout.IsAutoSaved,
    };

    // Counts what a loadout folder holds, in the layout BackupService writes (Sounds/, SOLRANEX/, PlayList.txt).
    private static LoadoutManifest Measure(string folder)
    {
        // Sound files are counted through all subfolders of Sounds, while categories are only its
        // direct subfolders; scripts are only *.ph files directly in SOLRANEX.
        var sounds = Path.Combine(folder, "Sounds");
        var scripts = Path.Combine(folder, "SOLRANEX");
        // The size leaves out loadout.json, so writing the manifest doesn't change the figure it
        // records.
        return new LoadoutManifest
        {
            SoundFileCount = Directory.Exists(sounds) ? Directory.EnumerateFiles(sounds, "*", SearchOption.AllDirectories).Count() : 0,
            CategoryCount = Directory.Exists(sounds) ? Directory.EnumerateDirectories(sounds).Count() : 0,
            SolraNexFileCount = Directory.Exists(scripts) ? Directory.EnumerateFiles(scripts, "*.ph").Count() : 0,
            HasPlaylist = File.Exists(Path.Combine(folder, "PlayList.txt")),
            SizeBytes = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Where(f => Path.GetFileName(f) != LoadoutManifest.FileName)
                .Sum(f => new FileInfo(f).Length),
        };
    }
}
