/*
 * Copies or converts the sounds in a legacy import plan into a sounds folder, reporting progress
 * per sound and per byte. ImportAsync walks the plan's folders in order and creates each
 * destination folder. It records every file and folder it creates in local lists that it passes to
 * the helpers. ConvertAsync handles sounds that need conversion through temporary files it removes
 * itself. On a cancel or an I/O or access error, RollBack deletes the recorded files, then the
 * folders deepest first, and the result carries no folders or counts.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Services;

/// <summary>
/// Writes a legacy unit's planned sounds under destinationSoundsRoot/ParentName/Folder/. Sounds that
/// need converting are decoded to WAV (MP3 through IAudioDecoderService) and normalized to the
/// device spec; the rest are copied with DeviceFileCopy. Sounds already in place are left alone. A
/// copy error or a cancel removes everything this run added.
/// </summary>
public sealed class LegacyImportService(IAudioDecoderService decoder, IWavNormalizationService normalizer) : ILegacyImportService
{
    public async Task<LegacyImportResult> ImportAsync(
        LegacyUnitScan scan,
        LegacyImportPlan plan,
        string destinationSoundsRoot,
        DeviceAudioSpec spec,
        IProgress<LegacyImportProgress>? progress,
        CancellationToken cancellationToken)
    {
        var parent = Path.Combine(destinationSoundsRoot, plan.ParentName);
        // Counts every planned sound, including ones later found already present or failing
        // conversion, so done reaches total at the end; e.g. folders of 3 and 2 sounds give 5.
        var total = plan.Folders.Sum(f => f.Sounds.Count);
        List<string> createdFiles = [];
        List<string> createdFolders = [];
        List<ImportedLegacyFolder> folders = [];
        List<string> conversionFailures = [];
        int done = 0, copied = 0, converted = 0, alreadyPresent = 0;

        try
        {
            foreach (var folder in plan.Folders)
            {
                // A folder with no name puts its sounds directly in the parent folder.
                var dir = folder.Name is null ? parent : Path.Combine(parent, folder.Name);
                CreateFolder(dir, createdFolders);
                List<string> names = [];
                foreach (var sound in folder.Sounds)
                {
                    // Checked once per sound, so a cancel takes effect between sounds, not in the
                    // middle of a copy or conversion.
                    cancellationToken.ThrowIfCancellationRequested();
                    var source = Path.Combine(scan.StorageRoot, sound.SourceName);
                    var destination = Path.Combine(dir, sound.DestName);
                    var phase = sound.NeedsConversion ? LegacyImportPhase.Converting : LegacyImportPhase.Copying;
                    // Reports the sound at fraction 0 before work starts, while done still counts
                    // only finished sounds.
                    progress?.Report(new LegacyImportProgress(done, total, sound.DestName, 0, phase));

                    var existing = new FileInfo(destination);
                    // A matching file already there counts as present and stays in the folder's
                    // list, but it is not recorded, so RollBack never removes it.
                    if (existing.Exists && LegacyImportPresence.IsSameFile(existing.Length, sound.DestName, sound.NeedsConversion, sound.SourceLength))
                    {
                        alreadyPresent++;
                        names.Add(sound.DestName);
                    }
                    else if (!sound.NeedsConversion)
                    {
                        // Recorded before copying, so a copy that fails part-way still leaves its
                        // partial file on the list for RollBack.
                        createdFiles.Add(destination);
                        // Byte progress is clamped to 1 so the per-sound fraction reported never
                        // passes full.
                        DeviceFileCopy.CopyFileWithProgress(source, destination, new Progress<double>(
                            f => progress?.Report(new LegacyImportProgress(done, total, sound.DestName, Math.Min(f, 1), phase))));
                        copied++;
                        names.Add(sound.DestName);
                    }
                    else if (await ConvertAsync(source, destination, spec, createdFiles))
                    {
                        converted++;
                        names.Add(sound.DestName);
                    }
                    else
                    {
                        // A failed conversion doesn't stop the import. The sound is left out of
                        // the folder's names, its source name is kept for the result, and work
                        // carries on.
                        conversionFailures.Add(sound.SourceName);
                    }

                    // Counts every sound handled, whatever the outcome, so progress keeps moving
                    // past failures.
                    done++;
                }

                folders.Add(new ImportedLegacyFolder(folder.Name!, names));
            }

            // The last report moves the caller to the playlist phase; this method itself writes no
            // playlist.
            progress?.Report(new LegacyImportProgress(total, total, string.Empty, 0, LegacyImportPhase.UpdatingPlaylist));
            return new LegacyImportResult(true, false, string.Empty, plan.ParentName, folders, copied, converted,
                alreadyPresent, conversionFailures, false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or UnauthorizedAccessException)
        {
            // A cancel returns no message and isn't logged; other errors are logged and their
            // message returned.
            var cancelled = ex is OperationCanceledException;
            if (!cancelled)
            {
                ErrorLog.Write("Legacy import", ex);
            }

            // Conversion failures gathered before the error are kept; the last value says whether
            // roll-back removed everything it had recorded.
            return new LegacyImportResult(false, cancelled, cancelled ? string.Empty : ex.Message, plan.ParentName, [],
                0, 0, 0, conversionFailures, RollBack(createdFiles, createdFolders));
        }
    }

    // Converts one sound to a WAV the unit plays; false when it can't be read or converted.
    private async Task<bool> ConvertAsync(string source, string destination, DeviceAudioSpec spec, List<string> createdFiles)
    {
        // Starts as the source, so a non-MP3 input goes to the normalizer directly.
        var wav = source;
        string? decodedFolder = null;
        WavNormalizationResult? normalized = null;
        try
        {
            if (Path.GetExtension(source).Equals(".mp3", StringComparison.OrdinalIgnoreCase))
            {
                // Each MP3 gets its own temporary folder, so decoded files with the same name
                // can't collide; the finally block removes it.
                decodedFolder = Directory.CreateTempSubdirectory("selsara-legacy-").FullName;
                wav = Path.Combine(decodedFolder, Path.GetFileNameWithoutExtension(source) + ".wav");
                // A decoder returning false ends the conversion before the destination is recorded
                // or written.
                if (!await decoder.DecodeMp3ToWavAsync(source, wav))
                {
                    return false;
                }
            }

            normalized = await normalizer.PrepareAsync(wav, spec);
            if (normalized.Outcome == WavNormalizationOutcome.Failed)
            {
                return false;
            }

            // Recorded only just before the destination is written, so a failed decode or
            // normalize leaves nothing for RollBack to remove.
            createdFiles.Add(destination);
            // When OutputPath is null, the decoded or original WAV is copied instead.
            DeviceFileCopy.CopyFileWithProgress(normalized.OutputPath ?? wav, destination, new Progress<double>());
            return true;
        }
        finally
        {
            // Runs on success, failure and exception alike, so temporary outputs are cleaned up;
            // an IOException while deleting the decode folder is ignored.
            normalized?.DeleteTemp();
            if (decodedFolder is not null)
            {
                try { Directory.Delete(decodedFolder, recursive: true); }
                catch (IOException) { }
            }
        }
    }

    private static void CreateFolder(string dir, List<string> createdFolders)
    {
        // Every folder this run creates is noted, deepest last, so a roll-back can remove them.
        List<string> missing = [];
        // Walks up to the first existing ancestor, inserting each missing level at the front. E.g.
        // with only root existing, root/P/F gives [root/P, root/P/F].
        for (var d = dir; !Directory.Exists(d); d = Path.GetDirectoryName(d)!)
        {
            missing.Insert(0, d);
        }

        Directory.CreateDirectory(dir);
        createdFolders.AddRange(missing);
    }

    // Removes what this run added; true when everything went.
    private static bool RollBack(List<string> createdFiles, List<string> createdFolders)
    {
        var complete = true;
        foreach (var file in createdFiles)
        {
            try
            {
                // Files go first, because the non-recursive Directory.Delete below only removes
                // empty folders.
                if (File.Exists(file)) DeviceDelete.File(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ErrorLog.Write("Legacy import roll-back", ex);
                complete = false;
            }
        }

        // Walks the list backwards, so each child folder is removed before its parent. A folder
        // that can't be removed is logged and marks the roll-back incomplete, but the loop carries
        // on.
        for (var i = createdFolders.Count - 1; i >= 0; i--)
        {
            try
            {
                if (Directory.Exists(createdFolders[i])) Directory.Delete(createdFolders[i]);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ErrorLog.Write("Legacy import roll-back", ex);
                complete = false;
            }
        }

        return complete;
    }
}
