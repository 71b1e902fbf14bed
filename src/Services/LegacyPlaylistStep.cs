/*
 * Adds the sounds of a finished legacy import to the device playlist, and checks whether a planned
 * import is already reflected there. Apply loads the saved playlist. If no playlist file exists
 * and the import has named folders, it starts instead from a playlist built from the device. It
 * then passes the roots to Merge, saves them and stashes a local copy. Merge and IsUpToDate walk
 * the same layout: a root folder named after the import's parent, holding one subfolder per named
 * folder. All name matching ignores case.
 */
using System.Collections.Generic;
using System.Linq;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Services;

public static class LegacyPlaylistStep
{
    public static LegacyPlaylistOutcome Apply(
        IPlaylistService playlistService,
        ConnectedDevice device,
        LegacyImportResult result)
    {
        // A failed import or one with no folders leaves the playlist untouched and reports no
        // change.
        if (!result.Succeeded || result.Folders.Count == 0)
        {
            return new LegacyPlaylistOutcome(false, false, null);
        }

        var hasNamedFolders = result.Folders.Any(f => f.Name != null);

        var load = playlistService.Load(device);
        List<PlaylistNode> roots;
        var replacedWithDefault = false;

        if (load.FileExists)
        {
            // A saved playlist that names files missing from the unit is never rewritten; the
            // message asks the user to clean it up and import again.
            if (load.UnresolvedFileNames.Count > 0)
            {
                return new LegacyPlaylistOutcome(
                    false,
                    false,
                    "Your sounds were imported, but your playlist was left alone because it lists items that are "
                    + "no longer on your unit. Remove them on the Current Playlist screen and save, then import "
                    + "again to add the new sounds to your playlist.");
            }

            roots = load.RootNodes.ToList();
        }
        else if (hasNamedFolders)
        {
            // Any root entry named like the import's parent is dropped here, so Merge creates that
            // folder fresh with only the imported sounds.
            roots = playlistService.BuildFromDevice(device)
                .Where(existing => !string.Equals(
                    existing.Name,
                    result.ParentName,
                    StringComparison.OrdinalIgnoreCase))
                .ToList();
            replacedWithDefault = true;
        }
        else
        {
            // With no playlist file and only unnamed folders, no playlist is created.
            return new LegacyPlaylistOutcome(false, false, null);
        }

        Merge(roots, result);
        playlistService.Save(device, roots);
        playlistService.StashLocalCopy(device);
        return new LegacyPlaylistOutcome(true, replacedWithDefault, null);
    }

    // The playlist state of an import, judged against a plan of what it is about to do.
    // Every planned sound must appear by name inside the folder the plan names (or, for a folder without
    // a name, directly under the parent folder).
    public static bool IsUpToDate(IPlaylistService playlistService, ConnectedDevice device, LegacyImportPlan plan)
    {
        var load = playlistService.Load(device);
        if (!load.FileExists)
        {
            // No playlist at all is up to date only when there is nothing to add; otherwise the import
            // itself would create the playlist with the sounds in it.
            return !plan.HasCategories;
        }

        if (load.UnresolvedFileNames.Count > 0)
        {
            return false;
        }

        var root = load.RootNodes.FirstOrDefault(node => node.IsDirectory
            && string.Equals(node.Name, plan.ParentName, StringComparison.OrdinalIgnoreCase));
        if (root == null)
        {
            return false;
        }

        foreach (var folder in plan.Folders)
        {
            // A folder without a name is checked directly against the parent folder's children.
            var target = folder.Name == null
                ? root
                : root.Children.FirstOrDefault(node => node.IsDirectory
                    && string.Equals(node.Name, folder.Name, StringComparison.OrdinalIgnoreCase));
            // One missing sound in any folder makes the whole plan not up to date.
            if (target == null || folder.Sounds.Any(sound =>
                !target.Children.Any(node => string.Equals(node.Name, sound.DestName, StringComparison.OrdinalIgnoreCase))))
            {
                return false;
            }
        }

        return true;
    }

    public static void Merge(List<PlaylistNode> roots, LegacyImportResult result)
    {
        // Only a directory counts as the parent, so a root file with the parent's name stays and a
        // new folder is added beside it.
        var parent = roots.FirstOrDefault(existing => existing.IsDirectory
            && string.Equals(existing.Name, result.ParentName, StringComparison.OrdinalIgnoreCase));
        if (parent == null)
        {
            parent = new PlaylistNode { Name = result.ParentName, IsDirectory = true };
            roots.Add(parent);
        }

        foreach (var folder in result.Folders)
        {
            var target = parent;
            // Files of an unnamed folder go straight into the parent; a named folder is found or
            // created under it.
            if (folder.Name != null)
            {
                target = parent.Children.FirstOrDefault(node => node.IsDirectory
                    && string.Equals(node.Name, folder.Name, StringComparison.OrdinalIgnoreCase));
                if (target == null)
                {
                    target = new PlaylistNode { Name = folder.Name, IsDirectory = true };
                    parent.Children.Add(target);
                }
            }

            foreach (var fileName in folder.FileNames)
            {
                // Duplicates are skipped by name regardless of case: with "Bell.wav" present,
                // "BELL.WAV" is not added. A subfolder with the same name also blocks it.
                if (target.Children.Any(node => string.Equals(node.Name, fileName, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                target.Children.Add(new PlaylistNode { Name = fileName, IsDirectory = false });
            }
        }
    }
}
