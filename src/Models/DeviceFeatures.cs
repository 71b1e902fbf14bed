namespace SelsaRa.App.Models;

/// <summary>
/// Which Beltelix buttons and features apply to a device profile.
/// </summary>
public sealed record DeviceFeatures(
    bool SupportsDecoyOnOff,
    bool SupportsDecoyLedAndSpeed,
    bool SupportsAuxMode,
    bool SupportsIndividualSpeakers,
    bool SupportsSolraNex);
