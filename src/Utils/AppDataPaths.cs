using System;
using System.IO;

namespace SelsaRa.App.Utils;

/// <summary>
/// Where the program keeps its own files (settings, logs).
/// </summary>
public static class AppDataPaths
{
    /// <summary>
    /// &lt;ApplicationData&gt;/SelsaRa, created when missing.
    /// </summary>
    public static string GetAppDataDirectory()
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "SelsaRa");
        Directory.CreateDirectory(path);
        return path;
    }
}
