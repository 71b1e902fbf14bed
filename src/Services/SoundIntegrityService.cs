/*
 * Runs the check on a thread-pool thread and walks every sound file on the unit once, sorting each
 * file into an outcome list or counter. Files whose name the catalog doesn't hold, or whose
 * catalog entries all lack a hash, fall back to a WAV format check. Cancellation is checked
 * between files and during hashing, and a cancelled run still returns a report of the work done so
 * far. A read error on one file is recorded and the walk continues.
 */
using System.Diagnostics;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Services;

/// <summary>
/// Checks each sound on the unit against the checksum catalog: by name, then size, whole-file hash and
/// audio-data hash. Files the catalog doesn't know get a format check instead.
/// </summary>
public sealed class SoundIntegrityService : ISoundIntegrityService
{
    public Task<SoundIntegrityReport> CheckAsync(
        ConnectedDevice device,
        SoundChecksumCatalog catalog,
        IProgress<SoundCheckProgress>? progress,
        CancellationToken cancellationToken) => Task.Run(() => Check(device, catalog, progress, cancellationToken));

    private static SoundIntegrityReport Check(ConnectedDevice device, SoundChecksumCatalog catalog, IProgress<SoundCheckProgress>? progress, CancellationToken cancellationToken)
    {
        var clock = Stopwatch.StartNew();
        var files = device.EnumerateSoundFiles().ToList();
        List<SoundIntegrityIssue> sameAudio = [], damaged = [], sizeDiffers = [], unreadable = [], headsUp = [];
        var notCovered = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        int verified = 0, notInCatalog = 0, formatChecked = 0;
        long bytesChecked = 0;
        var cancelled = false;

        for (var i = 0; i < files.Count; i++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                cancelled = true;
                break;
            }

            var path = files[i];
            var relative = Path.GetRelativePath(device.SoundsPath, path);
            // The percentage is taken before the file is worked on, so it stays below 100 until
            // the final report sets it; e.g. file 3 of 8 reports 200 / 8 = 25.
            progress?.Report(new SoundCheckProgress(i * 100 / files.Count, $"Checking {Path.GetFileName(path)} ({i + 1} of {files.Count})"));
            try
            {
                var entries = catalog.FindByName(Path.GetFileName(path));
                if (entries.Count == 0)
                {
                    notInCatalog++;
                    FormatCheck(device, path, relative, headsUp, ref formatChecked);
                    continue;
                }

                // Entries without a whole-file hash can't vouch for a file, so only hashed ones
                // count.
                var withHash = entries.Where(e => e.Sha256.Length > 0).ToList();
                if (withHash.Count == 0)
                {
                    var reason = Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
                    // Tallied by extension, e.g. two .mp3 files give NotCovered["MP3"] = 2.
                    notCovered[reason] = notCovered.GetValueOrDefault(reason) + 1;
                    FormatCheck(device, path, relative, headsUp, ref formatChecked);
                    continue;
                }

                var size = new FileInfo(path).Length;
                // The audio-data hash is asked for only when some candidate entry carries one to
                // compare against.
                var (hash, audioHash) = FxpChecksum.ComputeBoth(path, withHash.Any(e => e.AudioSha256 is not null), cancellationToken, _ => { });
                bytesChecked += size;
                // Outcomes are tried from strongest to weakest: exact file hash, then same audio
                // data, then a same-size file with different content, and otherwise a size
                // mismatch.
                if (withHash.Any(e => e.Sha256.Equals(hash, StringComparison.OrdinalIgnoreCase)))
                {
                    verified++;
                }
                else if (audioHash is not null && withHash.Any(e => audioHash.Equals(e.AudioSha256, StringComparison.OrdinalIgnoreCase)))
                {
                    sameAudio.Add(new SoundIntegrityIssue(relative, "same audio as the catalog's file, different packaging"));
                }
                else if (withHash.Any(e => e.Size == size))
                {
                    damaged.Add(new SoundIntegrityIssue(relative, "same name and size as the catalog's file, but the content differs"));
                }
                else
                {
                    // With several candidate entries, the message quotes only the first entry's
                    // size.
                    sizeDiffers.Add(new SoundIntegrityIssue(relative, $"{size:N0} bytes; the catalog's file has {withHash[0].Size:N0}"));
                }
            }
            catch (OperationCanceledException)
            {
                // Hashing honours the token, so a cancel in the middle of a file ends the walk,
                // and that file lands in no list.
                cancelled = true;
                break;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable file is listed with the error text, and the check goes on to the
                // next file.
                unreadable.Add(new SoundIntegrityIssue(relative, ex.Message));
            }
        }

        progress?.Report(new SoundCheckProgress(100, cancelled ? "Check cancelled." : "Check finished."));
        return new SoundIntegrityReport
        {
            FilesOnUnit = files.Count,
            Verified = verified,
            SameAudio = sameAudio,
            PossiblyDamaged = damaged,
            SizeDiffers = sizeDiffers,
            Unreadable = unreadable,
            FormatChecked = formatChecked,
            HeadsUp = headsUp,
            CatalogFiles = catalog.Count,
            CatalogAudioHashes = catalog.AudioHashCount,
            NotInCatalog = notInCatalog,
            NotCovered = notCovered,
            WasCancelled = cancelled,
            BytesChecked = bytesChecked,
            Elapsed = clock.Elapsed,
        };
    }

    /// <summary>A WAV the catalog can't vouch for is checked against what the unit plays.</summary>
    private static void FormatCheck(ConnectedDevice device, string path, string relative, List<SoundIntegrityIssue> headsUp, ref int formatChecked)
    {
        // Non-WAV files are skipped and not counted as format-checked.
        if (!Path.GetExtension(path).Equals(".wav", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        formatChecked++;
        // A null analysis means there was no readable header; otherwise reasons are listed only
        // when the file needs conversion for this unit's audio spec.
        var analysis = Wav.AnalyzeForDevice(path, device.Profile.AudioSpec);
        if (analysis is null)
        {
            headsUp.Add(new SoundIntegrityIssue(relative, "the file doesn't have a readable WAV header"));
        }
        else if (analysis.NeedsConversion)
        {
            headsUp.Add(new SoundIntegrityIssue(relative, string.Join("; ", analysis.Reasons)));
        }
    }
}
