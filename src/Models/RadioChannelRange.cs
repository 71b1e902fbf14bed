namespace SelsaRa.App.Models;

/// <summary>A Mic / FoxVox Radio channel range for the modal's two sliders.</summary>
public record RadioChannelRange(int Min, int Max, int Default)
{
    /// <summary>
    /// Both ends are inclusive, so Min and Max are themselves valid channels; for 1-16,
    /// Contains(16) is true.
    /// </summary>
    public bool Contains(int channel) => channel >= Min && channel <= Max;

    /// <summary>The range as "min-max", for the hint under a slider.</summary>
    public override string ToString() => $"{Min}-{Max}";
}
