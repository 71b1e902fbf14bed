namespace SelsaRa.App.Utils;

/// <summary>One stage of a recipe: what the caller does during it, its role (which weighs its time) and its pool of sounds.</summary>
public sealed class RecipeStage
{
    public required string Action { get; init; }
    public string Role { get; init; } = string.Empty;
    public List<RecipeSoundEntry> Pool { get; init; } = [];
}
