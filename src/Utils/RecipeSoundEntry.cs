namespace SelsaRa.App.Utils;

/// <summary>One sound a recipe stage may play.</summary>
public sealed class RecipeSoundEntry
{
    public required string DisplayName { get; init; }

    /// <summary>The sound's script path without its extension (<c>Sounds\Cat\Sub\Name</c>); the unit may hold any of its sound formats.</summary>
    public string Path { get; init; } = string.Empty;

    /// <summary>True when the catalog's category for the sound differs from the guide's.</summary>
    public bool ClassificationReview { get; init; }
}
