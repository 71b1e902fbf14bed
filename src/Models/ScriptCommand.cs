using CommunityToolkit.Mvvm.ComponentModel;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Models;

/// <summary>
/// Raw, structured representation of one line in a Beltelix script. Holds the
/// keyword plus whatever arguments the command needs, for the script
/// editor's command builder and flow view. Round-trippable back to text via
/// <see cref="RawLine"/>.
/// </summary>
public sealed partial class ScriptCommand : ObservableObject
{
    /// <summary>A command keyword as typed in a script (e.g. `PLAY`).</summary>
    public required string Keyword { get; init; }

    /// <summary>
    /// First positional argument — a channel id, counter number, or label,
    /// depending on the command.
    /// </summary>
    public string? Identifier { get; init; }

    /// <summary>Second positional argument (e.g. a volume level or wait amount).</summary>
    public string? Value { get; init; }

    /// <summary>The original or reconstructed line as it appeared in the source.</summary>
    public required string RawLine { get; init; }

    /// <summary>
    /// Human-readable summary of what this command does, for the flow view and
    /// help tooltips. Includes a friendly rendering of time-based commands
    /// (e.g. <c>WAIT_MS 2000</c> reads as <c>WAIT 2 s</c>) — see
    /// <see cref="ScriptCommandSummary"/>.
    /// </summary>
    public string Summary => ScriptCommandSummary.Describe(this).Readable;

    /// <summary>
    /// Fuller, plain-English paragraph for richer tooltips and a reveal-on-expand
    /// detail row. Often surfaces the raw form so the tooltip doubles as a syntax
    /// tutor.
    /// </summary>
    public string Detail => ScriptCommandSummary.Describe(this).Tip ?? string.Empty;

    /// <summary>
    /// True for sound-playback commands (<c>PLAY</c>/<c>WAIT_END</c>) whose
    /// <see cref="Identifier"/> is a channel registered as a STEREO sound, so the
    /// flow view can show a ⎮L R⎮ stereo badge.
    /// </summary>
    public bool IsStereoSound { get; set; }

    /// <summary>
    /// Two-way binding target. When true, the flow view renders a distinctive
    /// highlight so the user can find the command on the flow without
    /// reading line numbers.
    /// </summary>
    [ObservableProperty]
    private bool _isPreviewCurrent;

    /// <summary>
    /// Editing buffer for the per-command duration text box. <c>null</c> means
    /// "no text the user has typed that we should overwrite" — set on command
    /// replacement / when duration leaves the supported set; populated when the
    /// user types, so a half-entered value like <c>""</c> isn't snapped back to
    /// <c>"1"</c> mid-keystroke. On commit (LostFocus / Enter) the view should
    /// parse this string and convert to the right command replacement (or
    /// <c>WAIT_SAMPLES N</c> for non-multiple-of-1000 values).
    /// </summary>
    [ObservableProperty]
    private string? _durationText;

    /// <summary>
    /// Editing buffer for the <c>WAIT_TIME</c> start-time wall-clock box. <c>null</c>
    /// means the command's <see cref="Value"/> is currently on a fixed
    /// <c>AbsoluteTimeFormat</c> option (e.g. <c>HH:MM:SS</c>) and no custom text is
    /// in play. Set when the user picks <c>("Custom...")</c> in the dropdown.
    /// </summary>
    [ObservableProperty]
    private string? _startTimeText;

    /// <summary>Builds a <c>SELECT_SOUND &lt;<paramref name="channel" />&gt; "<paramref name="scriptPath" />"</c> command.</summary>
    public static ScriptCommand SelectSound(string channel, string scriptPath) =>
        new()
        {
            Keyword = "SELECT_SOUND",
            Identifier = channel,
            Value = scriptPath,
            RawLine = $"SELECT_SOUND {channel} \"{scriptPath}\"",
        };

    /// <summary>Builds a <c>PLAY</c> command for <paramref name="channel" />.</summary>
    public static ScriptCommand Play(string channel) =>
        new() { Keyword = "PLAY", Identifier = channel, RawLine = $"PLAY {channel}" };

    /// <summary>Builds a <c>STOP</c> command for <paramref name="channel" />.</summary>
    public static ScriptCommand Stop(string channel) =>
        new() { Keyword = "STOP", Identifier = channel, RawLine = $"STOP {channel}" };

    /// <summary>Builds a <c>PAUSE</c> command for <paramref name="channel" />.</summary>
    public static ScriptCommand Pause(string channel) =>
        new() { Keyword = "PAUSE", Identifier = channel, RawLine = $"PAUSE {channel}" };

    /// <summary>Builds a <c>RESUME</c> command for <paramref name="channel" />.</summary>
    public static ScriptCommand Resume(string channel) =>
        new() { Keyword = "RESUME", Identifier = channel, RawLine = $"RESUME {channel}" };

    /// <summary>Builds a <c>VOLUME</c> command setting <paramref name="channel" /> to <paramref name="level" /> (0–40).</summary>
    public static ScriptCommand Volume(string channel, int level) =>
        new()
        {
            Keyword = "VOLUME",
            Identifier = channel,
            Value = level.ToString(),
            RawLine = $"VOLUME {channel} {level}",
        };

    /// <summary>
    /// Volume bounds — device volume ranges 0–40. Used by the per-command
    /// volume control clamp and any UI that needs to know the legal max.
    /// </summary>
    public const int MinVolume = 0;

    /// <summary>See <see cref="MinVolume"/>.</summary>
    public const int MaxVolume = 40;

    /// <summary>
    /// Builds a <c>WAIT_MS</c>, <c>WAIT_SEC</c>, or <c>WAIT_SAMPLES</c> command.
    /// <paramref name="unit" /> is the unit keyword (e.g. <c>"MS"</c>, <c>"SEC"</c>,
    /// <c>"SAMPLES"</c>) and <paramref name="amount" /> the count.
    /// </summary>
    public static ScriptCommand Wait(string unit, int amount) =>
        new()
        {
            Keyword = $"WAIT_{unit}",
            Identifier = amount.ToString(),
            RawLine = $"WAIT_{unit} {amount}",
        };

    /// <summary>Builds an <c>END</c> command, terminating an execution branch.</summary>
    public static ScriptCommand End() => new() { Keyword = "END", RawLine = "END" };

    /// <summary>
    /// Builds a <c>LOOP n</c> command. Used as the matching close-or-marker for
    /// <c>BEGIN_LOOP[_INF]</c> in the builder UI: <c>LOOP nn</c> terminates a
    /// loop started with BEGIN_LOOP.
    /// </summary>
    public static ScriptCommand Loop(int count) =>
        new()
        {
            Keyword = "LOOP",
            Identifier = count.ToString(),
            RawLine = $"LOOP {count}",
        };

    /// <summary>
    /// Generic constructor for one-arg commands — used by <c>GOTO &lt;label&gt;</c>,
    /// <c>LABEL &lt;label&gt;</c>, <c>COUNTER &lt;name&gt;</c>, <c>WAIT_START_TIME
    /// &lt;time&gt;</c>, and the sound-chain commands. Keeps the RawLine assembly
    /// tidy and consistent.
    /// </summary>
    public static ScriptCommand Simple(string keyword, string value) =>
        new() { Keyword = keyword, Identifier = value, RawLine = $"{keyword} {value}" };

    /// <summary>
    /// Constructs a <c>PITCH &lt;channel&gt; &lt;NN&gt;</c> command. Value is the
    /// pitch step, within <see cref="PitchLimits"/> (0 is normal pitch).
    /// </summary>
    public static ScriptCommand Pitch(string channel, int value) =>
        new()
        {
            Keyword = "PITCH",
            Identifier = channel,
            Value = value.ToString(),
            RawLine = $"PITCH {channel} {value}",
        };

    /// <summary>
    /// Constructs a <c>RESET</c> command. Takes no arguments — clears internally
    /// assigned counters and pitch values.
    /// </summary>
    public static ScriptCommand Reset() =>
        new() { Keyword = "RESET", RawLine = "RESET" };
}
