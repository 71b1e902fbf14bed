using System;
using System.Collections.Generic;
using System.IO;
using SelsaRa.App.Models;
using SelsaRa.App.ViewModels;

namespace SelsaRa.App.Utils;

/// <summary>
/// File transfers to and from the unit.
/// </summary>
public static class DeviceTransferService
{
    /// <summary>
    /// Deletes each target's file from the unit, stopping at the first one the unit refuses.
    /// Returns the nodes whose files were deleted, and the name and reason of the refusal, if any.
    /// </summary>
    public static (List<PlaylistNodeViewModel> Removed, string? FailedName, string? FailedReason) DeleteFiles(
        ConnectedDevice device, IReadOnlyList<(PlaylistNodeViewModel Node, string File)> targets)
    {
        var removed = new List<PlaylistNodeViewModel>();
        foreach (var (node, file) in targets)
        {
            try
            {
                DeviceDelete.File(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ErrorLog.Write($"Delete from device: {file}", ex);
                return (removed, node.Name, ex.Message);
            }

            removed.Add(node);
        }

        return (removed, null, null);
    }
}
