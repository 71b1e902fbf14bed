namespace SelsaRa.App.Models;

/// <summary>One row on the remote panel's "Settings" screen. <see cref="Keyword"/> is the script command word that
/// sets this row's value (null for read-only rows), <see cref="Values"/> is each accepted value in the same order
/// as <see cref="ValueLabels"/>, and <see cref="DefaultValue"/> is the value the row starts with.</summary>
public sealed record RemoteSettingRow(string Label, string? Keyword, IReadOnlyList<string> Values, IReadOnlyList<string> ValueLabels, string? DefaultValue, bool IsLocal = false)
{
    /// <summary>Whether the row is used at all: it has a script keyword or is a local-only row.</summary>
    public bool IsActive => Keyword != null || IsLocal;

    /// <summary>The accepted values of the "Volume Step" row.</summary>
    public static readonly string[] VolumeStepValues = ["1", "2", "3", "5"];

    /// <summary>"Volume Step": a local-only row with no script keyword. Defaults to 1.</summary>
    public static RemoteSettingRow VolumeStep() => new("Volume Step", null, VolumeStepValues, VolumeStepValues, "1", IsLocal: true);

    /// <summary>Whether this row is really an on/off switch (two-value row whose values are "OFF"/"ON", as the
    /// rows made by <see cref="OnOff"/> are).</summary>
    public bool IsOnOff => Values.Count == 2 && Values[0] == "OFF" && Values[1] == "ON";

    /// <summary>A read-only informational row that the script never sets.</summary>
    public static RemoteSettingRow Inactive(string label) => new(label, null, [], [], null);

    /// <summary>A two-value "Off"/"On" choice for <paramref name="keyword"/>, starting at
    /// <paramref name="defaultValue"/>.</summary>
    public static RemoteSettingRow OnOff(string label, string keyword, string defaultValue)
        => new(label, keyword, ["OFF", "ON"], ["Off", "On"], defaultValue);

    /// <summary>
    /// A general multi-value row; values and valueLabels pair up by index, so both arrays must have
    /// the same length and order. The default should be one of values. Nothing here checks either
    /// rule. A row built with exactly ["OFF", "ON"] also reports IsOnOff, just like one from OnOff.
    /// Unlike OnOff, the display labels can differ from the script values, for example a value "3"
    /// shown as "3 sec".
    /// </summary>
    public static RemoteSettingRow Choice(string label, string keyword, string[] values, string[] valueLabels, string defaultValue)
        => new(label, keyword, values, valueLabels, defaultValue);
}

/// <summary>The remote panel's "Settings" screen: its title and its rows.</summary>
public sealed record RemoteSettingsScreen(string Title, IReadOnlyList<RemoteSettingRow> Rows);
