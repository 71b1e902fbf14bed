using SelsaRa.App.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SelsaRa.App.Utils;

/// <summary>
/// Works out which of a script's referenced sounds are missing on the device as written,
/// and where a file with the same name can be found instead. Resolution is by file name:
/// the first sound file on the device with that name.
///
/// Nothing is written; the caller applies the rewrites.
/// </summary>
public static class SolraNexFileResolver
{
    /// <param name="Resolvable">Commands whose file was not found as written, paired with
    /// the device's script path for a file with the same name.</param>
    /// <param name="UnresolvedFileNames">Referenced names that exist nowhere on the device.</param>
    public sealed record Result(
        IReadOnlyList<Resolution> Resolvable,
        IReadOnlyList<string> UnresolvedFileNames);

    /// <summary>One rewrite, by index into the given command list.</summary>
    public sealed record Resolution(int CommandIndex, string OldScriptPath, string NewScriptPath);

    public static Result Resolve(IReadOnlyList<ScriptCommand> commands, ConnectedDevice device)
    {
        var resolvable = new List<Resolution>();
        var unresolved = new List<string>();

        for (var commandIndex = 0; commandIndex < commands.Count; commandIndex++)
        {
            var command = commands[commandIndex];
            // Only SELECT_SOUND commands with a value refer to a file; everything else is left out
            // of both lists.
            if (command.Keyword != "SELECT_SOUND" || command.Value is not { } scriptPath)
            {
                continue;
            }

            var onDevice = device.ResolveScriptPath(scriptPath);
            // A path that already resolves to an existing file needs no rewrite.
            if (onDevice is not null && File.Exists(onDevice))
            {
                continue;
            }

            // Script paths use backslashes; the last segment is the file name, and a path with no
            // segments is used whole.
            var name = scriptPath.Split('\\', StringSplitOptions.RemoveEmptyEntries) is { Length: > 0 } parts
                ? parts[^1]
                : scriptPath;
            // The first match in enumeration order wins, compared without regard to case, so
            // duplicates elsewhere on the device are ignored.
            var found = device.EnumerateSoundFiles().FirstOrDefault(
                file => string.Equals(Path.GetFileName(file), name, StringComparison.OrdinalIgnoreCase));
            var foundScript = found is null ? null : device.ToScriptPath(found);
            if (foundScript is not null)
            {
                resolvable.Add(new Resolution(commandIndex, scriptPath, foundScript));
            }
            else
            {
                // A name can be listed more than once when several commands refer to the same
                // missing file.
                unresolved.Add(name);
            }
        }

        return new Result(resolvable, unresolved);
    }
}
