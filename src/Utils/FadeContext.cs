namespace SelsaRa.App.Utils;

/// <summary>
/// What the fade wizard knows about the channel and the spot in the script where the fade goes.
/// </summary>
public sealed record FadeContext(
    string Channel,
    string ChannelName,
    int? StartLevel,
    int ExistingSteps,
    FadePlacement Placement,
    long? SecondsSincePlay,
    FadePlacement PitchPlacement,
    int PitchStart,
    int PitchMax);
