namespace SelsaRa.App.Services;

/// <summary>
/// What the playlist step of a legacy import did: whether it wrote the playlist, whether it made a new one, and a message.
/// </summary>
public sealed record LegacyPlaylistOutcome(bool Written, bool CreatedNew, string? Message);
