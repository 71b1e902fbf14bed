/*
 * Manages a device's playlist file: it reads the file into a tree of nodes and flags entries whose
 * files are missing, writes the tree back and checks it by reading it again, and keeps side copies
 * under the user's Documents folder. The plain local copy, the ".last-manual" copy and the
 * ".before-erase" copy all share the folder given by BuildLocalStashPath, with the suffix placed
 * before the file extension. A restore copies the local copy only onto a device that has no
 * playlist file. Load and Save both use Latin-1, so a saved text can be compared ordinally with
 * what is read back.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Services
{
    public sealed class PlaylistService : IPlaylistService
    {
        /// <summary>
        /// Where the local copy of the playlist lives: under Documents, one per device model.
        /// </summary>
        internal static string GetLocalStashPath(ConnectedDevice device)
        {
            return BuildLocalStashPath(device);
        }

        // A zero-length playlist file is treated as absent.
        private static bool IsEmptyFile(string filePath)
        {
            // FileInfo.Exists is false for a missing path, so a missing file returns false here
            // and callers test File.Exists on their own.
            FileInfo file = new(filePath);
            return file.Exists && file.Length == 0;
        }

        private static string BuildLocalStashPath(ConnectedDevice device)
        {
            // Each model gets its own subfolder, so devices of different models keep separate
            // local copies even when their playlist file names match.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BELTELIX", "PlayList Backup", device.Profile.Model.ToString(), device.Profile.PlaylistFileName);
        }

        /// <summary>
        /// Saves a local copy of the device's current playlist. Skips a missing or empty list.
        /// </summary>
        public void StashLocalCopy(ConnectedDevice device)
        {
            // A missing or zero-length device list leaves the existing local copy untouched, so an
            // emptied device can't overwrite a good copy.
            if (!File.Exists(device.PlaylistPath) || IsEmptyFile(device.PlaylistPath))
            {
                return;
            }

            string localPath = BuildLocalStashPath(device);
            // Creates the model folder on the first stash and does nothing if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(localPath));
            File.Copy(device.PlaylistPath, localPath, overwrite: true);
        }

        /// <summary>
        /// Saves a ".last-manual" copy of the device's current playlist beside the local copy.
        /// Skips a missing or empty list, as <see cref="StashLocalCopy"/> does.
        /// </summary>
        public void StashLastManualCopy(ConnectedDevice device)
        {
            if (!File.Exists(device.PlaylistPath) || IsEmptyFile(device.PlaylistPath))
            {
                return;
            }

            // For a playlist file named "PlayList.txt" this gives "PlayList.last-manual.txt" in
            // the same folder as the local copy.
            string lastManualPath = Path.Combine(
                Path.GetDirectoryName(BuildLocalStashPath(device)),
                Path.GetFileNameWithoutExtension(device.Profile.PlaylistFileName) + ".last-manual" + Path.GetExtension(device.Profile.PlaylistFileName));
            Directory.CreateDirectory(Path.GetDirectoryName(lastManualPath));
            File.Copy(device.PlaylistPath, lastManualPath, overwrite: true);
        }

        /// <summary>
        /// Restores the local copy onto the device, but only when the device doesn't already
        /// have a playlist of its own. Flushes the restored file before returning.
        /// </summary>
        public bool TryRestoreFromLocalStash(ConnectedDevice device)
        {
            // Any device file, even an empty one, stops the restore.
            if (File.Exists(device.PlaylistPath))
            {
                return false;
            }

            string localPath = BuildLocalStashPath(device);
            if (!File.Exists(localPath))
            {
                return false;
            }

            // With overwrite false, File.Copy throws IOException if a file appears at the device
            // path between the check and the copy, so it never replaces one.
            File.Copy(localPath, device.PlaylistPath, overwrite: false);
            DeviceFlush.File(device.PlaylistPath);
            return true;
        }

        /// <summary>
        /// Renames this model's local copy to a ".before-erase" copy, replacing any earlier one.
        /// </summary>
        public void RetireLocalStash(ConnectedDevice device)
        {
            string localPath = BuildLocalStashPath(device);
            if (!File.Exists(localPath))
            {
                return;
            }

            string retiredPath = Path.Combine(
                Path.GetDirectoryName(localPath),
                Path.GetFileNameWithoutExtension(device.Profile.PlaylistFileName) + ".before-erase" + Path.GetExtension(device.Profile.PlaylistFileName));
            // Any earlier ".before-erase" copy is replaced, and TryRestoreFromLocalStash finds no
            // local copy until the next stash.
            File.Move(localPath, retiredPath, overwrite: true);
        }

        public PlaylistLoadResult Load(ConnectedDevice device)
        {
            if (!File.Exists(device.PlaylistPath))
            {
                // A missing file returns empty lists and false, while a present but empty file
                // returns true.
                return new PlaylistLoadResult(Array.Empty<PlaylistNode>(), Array.Empty<string>(), false);
            }

            // Latin-1 maps each byte to exactly one char, so any byte sequence reads without
            // replacement characters.
            IReadOnlyList<PlaylistNode> rootNodes = PlaylistFileFormat.Parse(File.ReadLines(device.PlaylistPath, System.Text.Encoding.Latin1));

            List<string> unresolvedNames = [];
            // Sets IsUnresolved on the parsed nodes in place and fills the list with their names.
            MarkUnresolved(rootNodes, device.SoundsPath, unresolvedNames);

            return new PlaylistLoadResult(rootNodes, unresolvedNames, true);
        }

        public void Save(ConnectedDevice device, IReadOnlyList<PlaylistNode> rootNodes)
        {
            using StringWriter writer = new();
            PlaylistFileFormat.Write(writer, rootNodes);
            // The text is built once, so both attempts write and compare exactly the same string.
            string written = writer.ToString();

            string lastFailure = null;

            // Each write is read back and compared; one more whole attempt follows a mismatch,
            // then an error is raised.
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                DeviceFlush.WriteAllText(device.PlaylistPath, written, System.Text.Encoding.Latin1);

                lastFailure = VerifyWritten(device.PlaylistPath, written);
                if (lastFailure == null)
                {
                    return;
                }

                ErrorLog.Write($"PlayList.txt save attempt {attempt} failed its read-back: {lastFailure}");
            }

            throw new IOException($"PlayList.txt was written but didn't read back correctly ({lastFailure}). Your unit's list may be damaged: try Save again, and don't eject until it succeeds.");
        }

        private static string VerifyWritten(string devicePath, string expected)
        {
            try
            {
                string actual = File.ReadAllText(devicePath, System.Text.Encoding.Latin1);
                bool identical = string.Equals(actual, expected, StringComparison.Ordinal);
                // For example: "expected 120 chars, read back 118 chars, DIFFERENT".
                string detail = $"expected {expected.Length} chars, read back {actual.Length} chars, {(identical ? "identical" : "DIFFERENT")}";
                OperationVerifyLog.Record("PlayList.txt save", identical, detail);
                return identical ? null : detail;
            }
            catch (Exception ex)
            {
                // A failed read counts as a failed attempt, so Save tries again instead of
                // throwing at once.
                ErrorLog.Write("PlayList.txt save read-back", ex);

                string detail = "couldn't read the file back: " + ex.Message;
                OperationVerifyLog.Record("PlayList.txt save", false, detail);
                return detail;
            }
        }

        public IReadOnlyList<PlaylistNode> BuildFromDevice(ConnectedDevice device)
        {
            // Each node and its children are copied into new PlaylistNode objects with fresh child
            // lists.
            return device.BuildTree().Select(ToPlaylistNode).ToList();
        }

        private static PlaylistNode ToPlaylistNode(DeviceTreeNode item)
        {
            return new PlaylistNode
            {
                Name = item.Name,
                IsDirectory = item.IsDirectory,
                Children = item.Children.Select(ToPlaylistNode).ToList()
            };
        }

        private static void MarkUnresolved(IEnumerable<PlaylistNode> items, string parentPath, List<string> unresolvedNames)
        {
            foreach (PlaylistNode item in items)
            {
                // Child paths are built under the parent's path even when the parent is missing,
                // so every entry beneath a missing folder is also marked.
                string fullPath = Path.Combine(parentPath, item.Name);
                bool exists = File.Exists(fullPath) || Directory.Exists(fullPath);

                if (!exists)
                {
                    item.IsUnresolved = true;
                    // Only names are collected, so two missing entries with the same name in
                    // different folders both appear.
                    unresolvedNames.Add(item.Name);
                }

                MarkUnresolved(item.Children, fullPath, unresolvedNames);
            }
        }
    }
}
