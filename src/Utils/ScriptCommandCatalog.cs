using System.Collections.Generic;

namespace SelsaRa.App.Utils;

/// <summary>
/// Player facing labels, what each toggle accepts, and what a reset sets
/// each keyword to.
/// </summary>
public static class ScriptCommandCatalog
{
    /// <summary>
    /// Name shown for the toy's built-in motion in the motion speed label.
    /// A program with its own preferred name renames it here.
    /// </summary>
    public static string MotionName { get; set; } = "FoxMotion";

    /// <summary>
    /// Name shown for whichever extra speaker is wired into the board's
    /// bottom speaker slot. A program with its own preferred name renames
    /// it, the same as the motion name above.
    /// </summary>
    public static string BottomSpeakerName { get; set; } = "Bottom speaker";

    /// <summary>
    /// Shared option list; Describe checks for this exact instance by reference, so on/off entries
    /// must point at it rather than at a fresh copy holding "OFF" and "ON".
    /// </summary>
    public static readonly IReadOnlyList<string> OffOn = new[] { "OFF", "ON" };

    public static readonly IReadOnlyList<string> DecoySpeeds = new[]
    {
        "EXTRA-SLOW", "SLOW", "MED-SLOW", "MED", "MED-FAST", "FAST"
    };

    /// <summary>
    /// Both aux keywords point at this one list, so they always offer the same two modes.
    /// </summary>
    private static readonly IReadOnlyList<string> AuxPressModes = new[] { "MOMENTARY", "LATCHED" };

    /// <summary>
    /// Keys are matched exactly as written, so the caller must pass the keyword uppercase. Keywords
    /// absent here get no label and no allowed values.
    /// </summary>
    private static readonly Dictionary<string, (string Label, IReadOnlyList<string> Options)> Choices = new()
    {
        ["MONO_STEREO_MODE"] = ("Audio mode", new[] { "MONO", "STEREO", "SEP_MONO" }),
        ["ADVX360_ON_OFF"] = ("Adv 360", OffOn),
        ["FOXMOTION_ON_OFF"] = ("FoxMotion", OffOn),
        ["ADVX360_SPEED"] = ("Motion speed", new[] { "SLOW", "SLOW-MED", "MED", "MED-FAST", "FAST" }),
        ["VOL_OVERRIDE"] = ("Volume override", OffOn),
        ["AUDIO_LIM_ON_OFF"] = ("Audio limiter", OffOn),
        ["SPKR1_TWTR_ON_OFF"] = ("Front tweeter", OffOn),
        ["SPKR1_HORN_ON_OFF"] = ("Front horn", OffOn),
        ["SPKR1_ON_OFF"] = ("Front speaker", OffOn),
        ["SPKR2_TWTR_ON_OFF"] = ("Left tweeter", OffOn),
        ["SPKR2_HORN_ON_OFF"] = ("Left horn", OffOn),
        ["SPKR2_ON_OFF"] = ("Left speaker", OffOn),
        ["SPKR3_TWTR_ON_OFF"] = ("Right tweeter", OffOn),
        ["SPKR3_HORN_ON_OFF"] = ("Right horn", OffOn),
        ["SPKR3_ON_OFF"] = ("Right speaker", OffOn),
        ["SPKR_BOTTOM_ON_OFF"] = ("Bottom speaker", OffOn),
        ["EXT_JACK_ON_OFF"] = ("External speaker jack", OffOn),
        ["AUX_MODE"] = ("Aux jack mode", AuxPressModes),
        ["AUX_PRESS"] = ("Aux jack press", AuxPressModes),
        ["DECOY_1_ON_OFF"] = ("Decoy 1", OffOn),
        ["DECOY_2_ON_OFF"] = ("Decoy 2", OffOn),
        ["DECOY_1_LED_ENABLE"] = ("Decoy 1 light", OffOn),
        ["DECOY_2_LED_ENABLE"] = ("Decoy 2 light", OffOn),
        ["DECOY_1_SPEED"] = ("Decoy 1 speed", DecoySpeeds),
        ["DECOY_2_SPEED"] = ("Decoy 2 speed", DecoySpeeds),
    };

    /// <summary>
    /// What each output reverts to on a reset: decoys, their lights, the
    /// motion and the external jack go off; every speaker, horn and
    /// tweeter, and the bottom speaker, go on.
    /// </summary>
    private static readonly Dictionary<string, string> ResetDefaults = BuildResetDefaults();

    /// <summary>
    /// Only on/off outputs have a reset value; speeds, the audio mode and the aux modes are absent,
    /// so TryGetResetDefault returns false for them.
    /// </summary>
    private static Dictionary<string, string> BuildResetDefaults()
    {
        var defaults = new Dictionary<string, string>
        {
            ["DECOY_1_ON_OFF"] = "OFF",
            ["DECOY_2_ON_OFF"] = "OFF",
            ["DECOY_1_LED_ENABLE"] = "OFF",
            ["DECOY_2_LED_ENABLE"] = "OFF",
            ["ADVX360_ON_OFF"] = "OFF",
            ["EXT_JACK_ON_OFF"] = "OFF",
            ["SPKR_BOTTOM_ON_OFF"] = "ON",
        };

        // Each of speakers 1 to 3 gets three entries, so nine keys come from this loop.
        foreach (var speaker in new[] { "1", "2", "3" })
        {
            defaults["SPKR" + speaker + "_ON_OFF"] = "ON";
            defaults["SPKR" + speaker + "_HORN_ON_OFF"] = "ON";
            defaults["SPKR" + speaker + "_TWTR_ON_OFF"] = "ON";
        }

        return defaults;
    }

    /// <summary>
    /// Both motion keywords flip the same underlying switch, so the reset
    /// lookup treats them as one.
    /// </summary>
    public static string StateKey(string keyword) =>
        keyword == "FOXMOTION_ON_OFF" ? "ADVX360_ON_OFF" : keyword;

    /// <summary>
    /// Routes through StateKey first, so FOXMOTION_ON_OFF returns the ADVX360_ON_OFF value, "OFF".
    /// On false the out value is null despite its non-null type.
    /// </summary>
    public static bool TryGetResetDefault(string keyword, out string value) =>
        ResetDefaults.TryGetValue(StateKey(keyword), out value!);

    public static bool TryGetChoice(string keyword, out string label, out IReadOnlyList<string> options)
    {
        if (Choices.TryGetValue(keyword, out var entry))
        {
            // These two labels are built on each call so that a later change to MotionName or
            // BottomSpeakerName shows without rebuilding the table.
            label = keyword switch
            {
                "ADVX360_SPEED" => MotionName + " speed",
                "SPKR_BOTTOM_ON_OFF" => BottomSpeakerName,
                _ => entry.Label,
            };
            options = entry.Options;
            return true;
        }

        // Outputs are set to empty rather than null so callers can use them without checking the
        // return value.
        label = string.Empty;
        options = Array.Empty<string>();
        return false;
    }
}
