namespace SelsaRa.App.Models;

/// <summary>Context handed to the Play For Time modal — what's playing and for how long.</summary>
public record PlayForContext(string SoundName, TimeSpan Length, long SecondsAlreadyPlayed, string? UnavailableReason = null)
{
    /// <summary>
    /// Context for a problem that stops the dialog rather than feeding it inputs —
    /// a sound that can't be identified, or one with no known duration. The dialog is disabled and
    /// says so, instead of being handed something like an "unnamed" placeholder sound.
    /// </summary>
    public static PlayForContext Unavailable(string reason) => new(string.Empty, TimeSpan.Zero, 0, reason);
}
