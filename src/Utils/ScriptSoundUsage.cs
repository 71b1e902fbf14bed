/*
 * Counts the scripts on a device whose SELECT_SOUND steps, once the device resolves their path,
 * name one of the given files, comparing paths without regard to case.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SelsaRa.App.Models;

namespace SelsaRa.App.Utils;

/// <summary>
/// Counts the scripts on a connected device that choose any of the given sounds.
/// </summary>
public static class ScriptSoundUsage
{
	public static int CountScriptsPlaying(ConnectedDevice device, IReadOnlyCollection<string> soundFullPaths)
	{
		if (soundFullPaths.Count == 0) return 0;
		var wanted = new HashSet<string>(soundFullPaths, StringComparer.OrdinalIgnoreCase);
		int scripts = 0;
		try
		{
			foreach (var file in device.EnumerateSolraNexFiles())
			{
				try
				{
					// Any stops at the first match, so a script counts once. An unreadable file is
					// skipped, and a failure while enumerating keeps the count reached so far.
					if (File.ReadLines(file).Select(PhScriptFormat.ParseLine)
						.Any(c => c?.Keyword == "SELECT_SOUND" && c.Value is { Length: > 0 } v &&
							device.ResolveScriptPath(v) is { } path && wanted.Contains(path))) scripts++;
				}
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
		return scripts;
	}
}
