namespace SelsaRa.App.Models;

/// <summary>
/// Capacity limits of a Beltelix unit: how many files, primary categories,
/// subcategories per category and SolraNex files it can hold.
/// </summary>
public sealed record DeviceCapacityLimits(
    int MaxFiles,
    int MaxPrimaryCategories,
    int MaxSubcategoriesPerCategory,
    int MaxSolraNexFiles);
