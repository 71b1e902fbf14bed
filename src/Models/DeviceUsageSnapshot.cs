namespace SelsaRa.App.Models;

/// <summary>
/// Live numbers for the usage chart — file and category counts plus free and total space.
/// </summary>
public sealed record DeviceUsageSnapshot(
    int FileCount,
    int PrimaryCategoryCount,
    int SubcategoryCount,
    long FreeBytes,
    long TotalBytes
);
