using System.Linq;

namespace SelsaRa.App.Models;

/// <summary>
/// The set of screens that make up a remote's <b>SETTINGS</b> menu for one sensor model:
///
/// <list type="number">
///   <item><term>FoxFeatures</term><description>the motion alarm and its rate, FoxBang, FoxData and the
///     user slots — shared by both models; only the motion row's name and keyword differ.</description></item>
///   <item><term>Decoy Settings</term><description>two decoys with their speed and LED — present on
///     the 360 layout only.</description></item>
///   <item><term>Sound Settings</term><description>volume step, the primary and secondary modes, the
///     speaker mode, the audio limiter and the speaker switches.</description></item>
/// </list>
///
/// <para>The names of the motion row and the keyword it toggles are kept here so the motion row can
/// be found again among the screens.</para>
/// </summary>
public sealed record RemoteSettingsLayout(
    IReadOnlyList<RemoteSettingsScreen> Screens,
    string MotionName,
    string MotionKeyword,
    string ScreenLabel,
    string BottomSpeakerName)
{
    /// <summary>The <i>FoxFeatures</i> screen. Every variant shares these rows; its motion row is the one moving part.</summary>
    private static RemoteSettingsScreen FoxFeaturesScreen(string motionName, string rateRowName, string motionKeyword)
    {
        // The two-space indent on the rate row marks it as a sub-row of the motion row above it.
        // The motion keyword passed in must equal the layout's MotionKeyword, or MotionRow finds
        // no match and First throws.
        return new RemoteSettingsScreen("FoxFeatures",
        [
            RemoteSettingRow.OnOff(motionName, motionKeyword, "OFF"),
            RemoteSettingRow.Choice($"  {rateRowName}", "ADVX360_SPEED", X360RateKeywords, X360RateLabels, "MED"),
            RemoteSettingRow.Inactive("FoxBang"),
            RemoteSettingRow.Inactive("  Sensitivity"),
            RemoteSettingRow.Inactive("FoxData"),
            RemoteSettingRow.Inactive("USER 1"),
            RemoteSettingRow.Inactive("USER 2"),
            RemoteSettingRow.Inactive("Erase FoxData"),
        ]);
    }

    /// <summary>The <i>Spk Mode</i> choice on the <i>Sound Settings</i> screen.
    /// The Advanced 360 has <b>three</b> output modes, adding <i>SEP MONO</i>; the FoxMotion has <b>two</b>.</summary>
    private static RemoteSettingRow SpeakerModeRow(bool advanced360)
    {
        // The keyword and label arrays are picked by the same flag so that they always stay
        // paired. The default "STEREO" is valid in both sets.
        string[] keywords = advanced360 ? X360SpeakerModeKeywords : X48SpeakerModeKeywords;
        string[] labels = advanced360 ? X360SpeakerModeLabels : X48SpeakerModeLabels;
        // The keyword "MONO_STEREO_MODE" is the same on both models; only the list of allowed
        // values differs.
        return RemoteSettingRow.Choice("Spk Mode", "MONO_STEREO_MODE", keywords, labels, "STEREO");
    }

    /// <summary>
    /// Only X360 includes this screen. Both decoys share one speed array, so changing it affects
    /// both.
    /// </summary>
    private static RemoteSettingsScreen DecoySettingsScreen()
    {
        // Each decoy's Speed and LED rows are indented under its on/off row, and they write
        // separate DECOY_1 and DECOY_2 keywords.
        return new RemoteSettingsScreen("Decoy Settings",
        [
            RemoteSettingRow.OnOff("Decoy 1", "DECOY_1_ON_OFF", "OFF"),
            RemoteSettingRow.Choice("  Speed", "DECOY_1_SPEED", DecoySpeedKeywords, DecoySpeedLabels, "MED"),
            RemoteSettingRow.OnOff("  LED", "DECOY_1_LED_ENABLE", "OFF"),
            RemoteSettingRow.OnOff("Decoy 2", "DECOY_2_ON_OFF", "OFF"),
            RemoteSettingRow.Choice("  Speed", "DECOY_2_SPEED", DecoySpeedKeywords, DecoySpeedLabels, "MED"),
            RemoteSettingRow.OnOff("  LED", "DECOY_2_LED_ENABLE", "OFF"),
        ]);
    }

    // Keywords the remote stores for each choice, and the labels shown for them.
    private static readonly string[] X360RateKeywords = ["SLOW", "SLOW-MED", "MED", "MED-FAST", "FAST"];
    /// <summary>
    /// These fields come before X48 and X360 in the file, and static initializers run in text
    /// order. If the layouts were moved above them, FoxFeaturesScreen would read null arrays.
    /// </summary>
    private static readonly string[] X360RateLabels = ["1", "2", "3", "4", "5"];
    /// <summary>
    /// Keywords and labels are matched by index, so both arrays need the same length and order. For
    /// example, keyword "MED" at index 2 shows as label "3".
    /// </summary>
    private static readonly string[] DecoySpeedKeywords = ["SLOW", "MED", "FAST"];
    /// <summary>
    /// The default "MED" passed for the decoy speed rows must be one of these keywords.
    /// </summary>
    private static readonly string[] DecoySpeedLabels = ["Slow", "Medium", "Fast"];
    /// <summary>
    /// "SEP_MONO" is stored with an underscore, while its label has a space.
    /// </summary>
    private static readonly string[] X360SpeakerModeKeywords = ["MONO", "STEREO", "SEP_MONO"];
    private static readonly string[] X360SpeakerModeLabels = ["Mono", "Stereo", "Sep Mono"];
    /// <summary>
    /// The X48 keeps the same order as the first two 360 entries, so MONO and STEREO fall on the
    /// same indices in both sets.
    /// </summary>
    private static readonly string[] X48SpeakerModeKeywords = ["MONO", "STEREO"];
    private static readonly string[] X48SpeakerModeLabels = ["Mono", "Stereo"];

    /// <summary>The motion row in this layout, for reading its value back off a remote.</summary>
    public RemoteSettingRow MotionRow => Screens.SelectMany(s => s.Rows).First(IsMotionRow);

    /// <summary>
    /// The row is matched by keyword, not by name. Names such as "  Speed" appear more than once,
    /// but each keyword appears once per layout.
    /// </summary>
    private bool IsMotionRow(RemoteSettingRow row) => row.Keyword == MotionKeyword;

    /// <summary>The X48 layout, with the FoxMotion alarm.</summary>
    public static readonly RemoteSettingsLayout X48 = new(
        [
            FoxFeaturesScreen("FoxMotion", "FM Rate", "FOXMOTION_ON_OFF"),
            new RemoteSettingsScreen("Sound Settings",
            [
                RemoteSettingRow.VolumeStep(),
                RemoteSettingRow.Inactive("Pri. Mode"),
                RemoteSettingRow.Inactive("Sec. Mode"),
                SpeakerModeRow(advanced360: false),
                RemoteSettingRow.OnOff("Audio Lim.", "AUDIO_LIM_ON_OFF", "OFF"),
                RemoteSettingRow.OnOff("Main Speaker", "SPKR_BOTTOM_ON_OFF", "ON"),
                RemoteSettingRow.OnOff("Ext Speaker", "EXT_JACK_ON_OFF", "OFF"),
            ]),
        ],
        MotionName: "FoxMotion", MotionKeyword: "FOXMOTION_ON_OFF", ScreenLabel: "X48", BottomSpeakerName: "Main speaker");

    /// <summary>The 360 layout, with the Advanced 360 motion alarm and the decoy screen.</summary>
    public static readonly RemoteSettingsLayout X360 = new(
        [
            FoxFeaturesScreen("Adv 360 Motion", "Adv 360 Rate", "ADVX360_ON_OFF"),
            DecoySettingsScreen(),
            new RemoteSettingsScreen("Sound Settings",
            [
                RemoteSettingRow.VolumeStep(),
                RemoteSettingRow.Inactive("Pri. Mode"),
                RemoteSettingRow.Inactive("Sec. Mode"),
                SpeakerModeRow(advanced360: true),
                RemoteSettingRow.OnOff("Audio Lim.", "AUDIO_LIM_ON_OFF", "OFF"),
                RemoteSettingRow.OnOff("XHD Speaker 1", "SPKR1_ON_OFF", "ON"),
                RemoteSettingRow.OnOff("XHD Speaker 2", "SPKR2_ON_OFF", "ON"),
                RemoteSettingRow.OnOff("XHD Speaker 3", "SPKR3_ON_OFF", "ON"),
                RemoteSettingRow.OnOff("Bass Speaker", "SPKR_BOTTOM_ON_OFF", "ON"),
                RemoteSettingRow.OnOff("Ext. Speaker", "EXT_JACK_ON_OFF", "OFF"),
            ]),
        ],
        MotionName: "Adv 360", MotionKeyword: "ADVX360_ON_OFF", ScreenLabel: "360", BottomSpeakerName: "Bass speaker");
}
