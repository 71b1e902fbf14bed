namespace SelsaRa.App.Models;

/// <summary>
/// The program's settings, kept as JSON by the settings service.
/// </summary>
public sealed class AppSettings
{
    public string? BackupDestinationPath { get; set; }

    public string? DismissedUpdateVersion { get; set; }

    public bool PreserveFileNamesOnCopy { get; set; }

    public int RemoteVolumeStep { get; set; } = 1;

    public double UiScale { get; set; } = 1.0;

    public bool UseLoadoutWording { get; set; }
}
