/*
 * Loads the settings once, at construction, and writes them back only when Save is called; a
 * failed load is logged and leaves the defaults in place.
 */
using System;
using System.IO;
using System.Text.Json;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Services;

/// <summary>
/// Keeps <see cref="AppSettings"/> as settings.json in the app-data folder. A missing or unreadable
/// file gives the defaults.
/// </summary>
public sealed class SettingsService : ISettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string filePath = Path.Combine(AppDataPaths.GetAppDataDirectory(), "settings.json");

    public SettingsService()
    {
        try
        {
            if (File.Exists(filePath))
            {
                // A file holding the JSON literal null deserializes to null, so the defaults take
                // its place.
                Current = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(filePath), JsonOptions) ?? new AppSettings();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            ErrorLog.Write("Settings load", ex);
        }
    }

    public AppSettings Current { get; } = new();

    public void Save()
    {
        // Overwrites the whole file; IO errors are not caught here and reach the caller.
        File.WriteAllText(filePath, JsonSerializer.Serialize(Current, JsonOptions));
    }
}
