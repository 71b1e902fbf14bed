/*
 * Defines status enumerations used by the services.
 */
namespace SelsaRa.App.Services;

/// <summary>
/// Phases that a legacy import reports while it runs.
/// </summary>
public enum LegacyImportPhase
{
    Copying = 0,
    Converting = 1,
    UpdatingPlaylist = 2,
}

/// <summary>
/// Distinguishes an unreachable server from firmware that is simply not available.
/// </summary>
public enum RemoteFirmwareStatus
{
    Available = 0,
    NotAvailable = 1,
    ServerUnreachable = 2,
    Invalid = 3,
}

public enum UpdateCheckStatus
{
    NotConfigured = 0,
    UpToDate = 1,
    UpdateAvailable = 2,
    Failed = 3,
}
