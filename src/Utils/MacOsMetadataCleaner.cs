/*
 * Deletes every entry whose name starts with a dot under a drive root. It descends into ordinary
 * folders and removes dot folders whole, without looking inside them.
 */
using System;
using System.IO;

namespace SelsaRa.App.Utils;

/// <summary>
/// Removes macOS metadata (dot-named files, and dot-named folders with their whole
/// subtrees) from every folder on a card, starting at its root.
/// </summary>
public static class MacOsMetadataCleaner {
    public static void Clean(string driveRootPath) {
        if (!Directory.Exists(driveRootPath)) {
            return;
        }
        Walk(new DirectoryInfo(driveRootPath));
    }

    private static void Walk(DirectoryInfo folder) {
        DirectoryInfo[] subFolders;
        FileInfo[] files;
        try {
            subFolders = folder.GetDirectories();
            files = folder.GetFiles();
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return;
        }
        foreach (var file in files) {
            if (IsDetritus(file.Name)) {
                DeleteFile(file);
            }
        }
        // Folders are listed before any deletion, and a failed delete is ignored, so one locked
        // item does not stop the rest.
        foreach (var sub in subFolders) {
            if (IsDetritus(sub.Name)) {
                DeleteTree(sub);
            } else {
                Walk(sub);
            }
        }
    }

    private static bool IsDetritus(string name) => name.StartsWith('.');

    private static void DeleteFile(FileInfo file) {
        try {
            file.Delete();
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // Best effort.
        }
    }

    private static void DeleteTree(DirectoryInfo folder) {
        try {
            folder.Delete(recursive: true);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // Best effort.
        }
    }
}
