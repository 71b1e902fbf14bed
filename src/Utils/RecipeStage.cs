namespace SelsaRa.App.Utils;

/// <summary>One stage of a recipe: what the caller does during it.</summary>
public sealed class RecipeStage
{
    public required string Action { get; init; }
}
