namespace SelsaRa.App.Utils;

/// <summary>One sound a recipe stage may play.</summary>
public sealed class RecipeSoundEntry
{
    public required string DisplayName { get; init; }

    /// <summary>True when the catalog's category for the sound differs from the guide's.</summary>
    public bool ClassificationReview { get; init; }
}
