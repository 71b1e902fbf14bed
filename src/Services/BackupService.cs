using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Services;

/// <summary>
/// Copies the unit's card to a folder in the layout RestoreService reads back: Sounds/ (the sound
/// folders and loose sounds, without the unit's own index files), SOLRANEX/*.ph and PlayList.txt at
/// the folder's root. Every file goes through DeviceFileCopy, so it is hashed and verified.
/// A copy error is thrown; cancelling throws OperationCanceledException.
/// </summary>
public sealed class BackupService : IBackupService
{
    public Task<BackupResult> RunAsync(
        ConnectedDevice device,
        string destinationRoot,
        bool includeModelAndTimestamp,
        IProgress<BackupProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        var folderName = includeModelAndTimestamp
            ? $"Backup {device.Profile.Model} {DateTime.Now:yyyy-MM-dd_HH-mm-ss}"
            : "Backup";
        return RunToFolderAsync(device, Path.Combine(destinationRoot, folderName), progress, cancellationToken);
    }

    public Task<BackupResult> RunToFolderAsync(
        ConnectedDevice device,
        string targetFolder,
        IProgress<BackupProgress>? progress,
        CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        var copies = new List<(string Source, string Destination)>();
        if (Directory.Exists(device.SoundsPath))
        {
            foreach (var file in Directory.EnumerateFiles(device.SoundsPath, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(device.SoundsPath, file);
                // Loose files in the sounds folder are kept only when they are sounds; the rest
                // (PlayList.txt, OrderedList.txt, SoundsList.*) belong to the unit.
                if (Path.GetDirectoryName(relative) is { Length: > 0 } || device.IsSoundFile(file))
                {
                    copies.Add((file, Path.Combine(targetFolder, device.Profile.SoundsFolderName, relative)));
                }
            }
        }

        copies.AddRange(device.EnumerateSolraNexFiles()
            .Select(file => (file, Path.Combine(targetFolder, device.Profile.SolraNexFolderName, Path.GetFileName(file)))));
        if (File.Exists(device.PlaylistPath))
        {
            copies.Add((device.PlaylistPath, Path.Combine(targetFolder, device.Profile.PlaylistFileName)));
        }

        Directory.CreateDirectory(targetFolder);
        for (var i = 0; i < copies.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (source, destination) = copies[i];
            progress?.Report(new BackupProgress(i * 100 / copies.Count, $"Copying {Path.GetFileName(source)}…"));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            DeviceFileCopy.CopyFileWithProgress(source, destination, new Progress<double>());
            File.SetLastWriteTimeUtc(destination, File.GetLastWriteTimeUtc(source));
        }

        progress?.Report(new BackupProgress(100, "Done"));
        return new BackupResult();
    }, cancellationToken);
}
