namespace SelsaRa.App.Utils;

/// <summary>A season a rolled plan is for, with its stages in the order they play.</summary>
public sealed class RecipeSeason
{
    public required string Label { get; init; }
    public List<RecipeStage> Stages { get; init; } = [];
}
