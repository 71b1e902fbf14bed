using System.IO;
using SelsaRa.App.Audio;

namespace SelsaRa.App.Models;

/// <summary>
/// The card of an attached unit: its drive, its profile and where its files live.
/// </summary>
public sealed class ConnectedDevice
{
    private static readonly EnumerationOptions AnyCase = new() { MatchCasing = MatchCasing.CaseInsensitive, RecurseSubdirectories = false };
    private static readonly EnumerationOptions AnyCaseRecursive = new() { MatchCasing = MatchCasing.CaseInsensitive, RecurseSubdirectories = true };

    private IReadOnlyList<string>? _soundFiles;

    public ConnectedDevice(DriveInfo drive, DeviceProfile profile)
    {
        Drive = drive;
        Profile = profile;
        DriveLetter = drive.Name;
        VolumeLabel = drive.VolumeLabel;
        RootPath = drive.RootDirectory.FullName;
        SoundsPath = Path.Combine(RootPath, profile.SoundsFolderName);
        SolraNexPath = Path.Combine(RootPath, profile.SolraNexFolderName);
        PlaylistPath = Path.Combine(SoundsPath, profile.PlaylistFileName);
    }

    public DriveInfo Drive { get; }

    public DeviceProfile Profile { get; }

    // Drive root: "E:\" on Windows, the mount path elsewhere.
    public string DriveLetter { get; }

    public string VolumeLabel { get; }

    public string RootPath { get; }

    public string SoundsPath { get; }

    public string SolraNexPath { get; }

    public string PlaylistPath { get; }

    // Files a Pro-Hunt bundle import or export has copied so far.
    public ICollection<string> CompletedCopies { get; } = new List<string>();

    /// <summary>Whether the file name ends in an extension this model's sound bank plays.</summary>
    public bool IsSoundFile(string path)
    {
        var extension = Path.GetExtension(path).TrimStart('.');
        return extension.Length > 0 && Profile.PreferredAudioExtensions.Any(
            e => string.Equals(e.TrimStart('.'), extension, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Full paths of every sound file under the sounds folder; cached until invalidated.</summary>
    public IEnumerable<string> EnumerateSoundFiles()
    {
        return _soundFiles ??= Directory.Exists(SoundsPath)
            ? Directory.EnumerateFiles(SoundsPath, "*", AnyCaseRecursive).Where(IsSoundFile).ToList()
            : Array.Empty<string>();
    }

    public void InvalidateSoundListCache() => _soundFiles = null;

    public IEnumerable<string> EnumerateSolraNexFiles()
    {
        return Directory.Exists(SolraNexPath)
            ? Directory.EnumerateFiles(SolraNexPath, "*.ph", AnyCase)
            : Array.Empty<string>();
    }

    /// <summary>
    /// The sounds folder as a tree (folders first, then sound files, each by name); the returned
    /// list holds the top-level categories. FullPath is the host path.
    /// </summary>
    public IReadOnlyList<DeviceTreeNode> BuildTree()
    {
        return Directory.Exists(SoundsPath) ? BuildChildren(SoundsPath) : Array.Empty<DeviceTreeNode>();
    }

    private IReadOnlyList<DeviceTreeNode> BuildChildren(string folder)
    {
        var folders = Directory.EnumerateDirectories(folder, "*", AnyCase).Order(StringComparer.OrdinalIgnoreCase)
            .Select(d => new DeviceTreeNode { Name = Path.GetFileName(d), IsDirectory = true, FullPath = d, Children = BuildChildren(d) });
        var files = Directory.EnumerateFiles(folder, "*", AnyCase).Where(IsSoundFile).Order(StringComparer.OrdinalIgnoreCase)
            .Select(f => new DeviceTreeNode { Name = Path.GetFileName(f), IsDirectory = false, FullPath = f });
        return folders.Concat(files).ToList();
    }

    public DeviceUsageSnapshot ScanUsage()
    {
        var categories = Directory.Exists(SoundsPath) ? Directory.GetDirectories(SoundsPath) : [];
        return new DeviceUsageSnapshot(
            EnumerateSoundFiles().Count(),
            categories.Length,
            categories.Sum(c => Directory.GetDirectories(c).Length),
            Drive.AvailableFreeSpace,
            Drive.TotalSize);
    }

    /// <summary>Sound files the unit can't play as they are (wide stereo, or stereo above the rate limit).</summary>
    public IReadOnlyList<string> ScanIncompatibleFiles()
    {
        return EnumerateSoundFiles().Where(IsIncompatible).ToList();
    }

    /// <summary>Whether the unit can't play the sound file as it is (wide stereo, or stereo above the rate limit).</summary>
    public bool IsIncompatible(string path) =>
        WaveAnalyzer.IsWideStereo(path) || WaveAnalyzer.ExceedsStereoRateLimit(path, Profile.AudioSpec);

    /// <summary>
    /// A script path ("Sounds\Cat\Sub\x.wav", relative to the card root) as a host path, or null
    /// when it doesn't lead into the sounds folder.
    /// </summary>
    public string? ResolveScriptPath(string scriptPath)
    {
        var relative = scriptPath.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar)
            .TrimStart(Path.DirectorySeparatorChar);
        if (relative.Length == 0 || Path.IsPathRooted(relative))
        {
            return null;
        }

        var full = Path.GetFullPath(Path.Combine(RootPath, relative));
        return IsUnder(full, SoundsPath) ? full : null;
    }

    /// <summary>The script path of a host file under the sounds folder, or null for any other path.</summary>
    public string? ToScriptPath(string fullPath)
    {
        var full = Path.GetFullPath(fullPath);
        return IsUnder(full, SoundsPath)
            ? Path.GetRelativePath(RootPath, full).Replace(Path.DirectorySeparatorChar, '\\')
            : null;
    }

    /// <summary>Host path of a playlist entry (a path relative to the sounds folder).</summary>
    public string GetDevicePath(string fullPath)
    {
        return Path.Combine(SoundsPath, fullPath.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>Keeps a copy of the manually saved playlist on the computer (PlayList.last-manual.txt).</summary>
    public void StashLastManualPlaylistCopy() => new Services.PlaylistService().StashLastManualCopy(this);

    private static bool IsUnder(string path, string folder)
    {
        var prefix = Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
}
