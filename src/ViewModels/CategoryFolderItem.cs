namespace SelsaRa.App.ViewModels;

/// <summary>
/// One category (or sub-category) folder on the unit's card with the number of sound files anywhere under it.
/// </summary>
public sealed record CategoryFolderItem(string Name, int SoundCount, IReadOnlyList<CategoryFolderItem> SubCategories);
