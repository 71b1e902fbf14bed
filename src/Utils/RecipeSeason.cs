namespace SelsaRa.App.Utils;

/// <summary>A season a rolled plan is for.</summary>
public sealed class RecipeSeason
{
    public required string Label { get; init; }
}
