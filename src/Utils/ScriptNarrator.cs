/*
 * Checks a list of script commands for likely mistakes and writes a numbered, timed walk-through
 * of them. Track replays the commands in order, keeping sets of sounds that are chosen, playing,
 * stereo or recently started, along with a clock built from each step's duration. It collects
 * issues and hints without duplicates. Describe adds up the same step durations on its own to
 * stamp each line and expand the Repeat. Analyze combines both, and FindIssues returns Track's
 * issues without sound lengths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using SelsaRa.App.Models;

namespace SelsaRa.App.Utils;

/// <summary>
/// Explains a script in plain English, in the order the unit runs it, and lists the mistakes it can spot.
/// </summary>
public static class ScriptNarrator
{
    private static readonly TimeSpan ShortPass = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Checks the script for problems and describes it step by step, with the time each step starts at
    /// and the time the script ends.
    /// </summary>
    public static ScriptAnalysis Analyze(IReadOnlyList<ScriptCommand> commands, IReadOnlyDictionary<ScriptCommand, TimeSpan>? soundLengths = null)
    {
        // Hints never change the summary or the first flag, which is true only when there is at
        // least one issue.
        var (issues, hints) = Track(commands, soundLengths);
        var summary = commands.Count == 0 ? "This script is empty." :
            issues.Count == 0 ? "No problems found." :
            issues.Count == 1 ? "1 thing to check" : $"{issues.Count} things to check";
        return new(issues.Count > 0, summary, issues, hints, Describe(commands, soundLengths), commands.Count == 0);
    }

    public static List<string> FindIssues(IReadOnlyList<ScriptCommand> commands) =>
        Track(commands, null).Issues;

    private static (List<string> Issues, List<string> Hints) Track(IReadOnlyList<ScriptCommand> commands, IReadOnlyDictionary<ScriptCommand, TimeSpan>? lengths)
    {
        var issues = new List<string>();
        var hints = new List<string>();
        // Each message is kept once however many steps trigger it.
        void Issue(string text) { if (!issues.Contains(text)) issues.Add(text); }
        void Hint(string text) { if (!hints.Contains(text)) hints.Add(text); }

        var playing = new HashSet<string>();             // sounds started and not yet stopped or paused
        var stereo = new HashSet<string>();              // currently selected sounds that are stereo
        var stereoPlaying = new HashSet<string>();       // sounds whose last Play was of a stereo sound
        // playedSinceWait holds sounds started since the last Wait or Reset and not yet stopped or
        // paused; a short Repeat copies them into repeatedWithoutWait, which a Wait, a Reset or
        // that sound's next Play or Resume clears.
        var playedSinceWait = new HashSet<string>();
        var repeatedWithoutWait = new HashSet<string>();
        var chosen = new HashSet<string>();              // sounds that have had a SELECT_SOUND
        var files = new Dictionary<string, string>();    // sound id -> file
        var soundLengths = new Dictionary<string, TimeSpan>();
        var playStarted = new Dictionary<string, TimeSpan>();
        var restartWarned = new HashSet<string>();
        var everPlayed = new HashSet<string>();
        // Built from the whole script up front, so a Volume step for a sound anywhere in the
        // script suppresses its missing-Volume hint.
        var hadVolume = commands.Where(c => c.Keyword == "VOLUME" && c.Identifier is not null).Select(c => c.Identifier!).ToHashSet();
        var pitchedBeforePlay = new HashSet<string>();
        int repeats = 0, stepsAfterEnd = 0, stepsInPass = 0;
        bool ended = false;
        TimeSpan time = TimeSpan.Zero, passStart = TimeSpan.Zero, stepLength = TimeSpan.Zero;

        foreach (var command in commands)
        {
            // The clock advances by the previous step's length before the current step is handled,
            // so inside the loop time is the current step's start.
            time += stepLength;
            stepLength = TimeSpan.Zero;
            // After End, stepLength stays zero, so the clock stops and the remaining steps are
            // only counted.
            if (ended)
            {
                stepsAfterEnd++;
                continue;
            }
            stepLength = SolraNexTimeline.StepDuration(command);

            if (command.Keyword.StartsWith("WAIT_", StringComparison.Ordinal))
            {
                var (min, max, unit) = command.Keyword switch
                {
                    "WAIT_SECONDS" => (1, 59, "seconds"),
                    "WAIT_MINUTES" => (1, 59, "minutes"),
                    _ => (1, 4, "hours"),
                };
                // NumberStyles.None accepts digits only, so a sign, spaces or a null identifier
                // fail the parse and raise the same out-of-range issue.
                if (!int.TryParse(command.Identifier, NumberStyles.None, CultureInfo.InvariantCulture, out int amount) ||
                    amount < min || amount > max)
                    Issue($"A Wait of {command.Identifier ?? "?"} {unit} is outside what the unit accepts ({min} to {max} {unit}), so the unit skips it and only pauses 1 second. Use a smaller amount, or stack several Waits.");
                playedSinceWait.Clear();
                repeatedWithoutWait.Clear();
                stepsInPass++;
                continue;
            }

            if (command.Keyword == "END")
            {
                ended = true;
                continue;
            }

            if (command.Keyword == "RESET")
            {
                playing.Clear();
                playedSinceWait.Clear();
                repeatedWithoutWait.Clear();
                stepsInPass++;
                continue;
            }

            if (command.Keyword == "LOOP")
            {
                // Every Repeat before End is counted so that extras can be reported after the
                // loop, but each one still closes a pass below.
                repeats++;
                if (!int.TryParse(command.Identifier, NumberStyles.None, CultureInfo.InvariantCulture, out int repeatCount) ||
                    repeatCount < 1 || repeatCount > 100)
                    Issue($"A Repeat of {command.Identifier ?? "?"} is outside what the unit accepts (1 to 100 repeats).");

                if (stepsInPass == 0)
                    Issue("This Repeat has nothing above it to repeat. Put it after the steps you want repeated.");

                // The pass runs from passStart to the end of this Repeat step. For example, a 6
                // second pass with a sound known to be 20 seconds long, started in this pass, gets
                // the hint because 6.5 is under 20. The sound is recorded in restartWarned so its
                // later Stop skips the cut-off hint.
                TimeSpan pass = time + stepLength - passStart;
                if (pass > TimeSpan.Zero)
                    foreach (var id in playing.OrderBy(i => i))
                    {
                        if (playStarted.TryGetValue(id, out var started) && started >= passStart &&
                            soundLengths.TryGetValue(id, out var length) && pass + TimeSpan.FromMilliseconds(500) < length)
                        {
                            restartWarned.Add(id);
                            Hint($"{Label(id)} is {Length(length)} long, but each pass is only {Length(pass)}, so every repeat restarts it early. Make the Wait {Length(length)} to hear it all.");
                        }
                    }

                passStart = time + stepLength;
                stepsInPass = 0;
                // Only passes shorter than three seconds mark the sounds started since the last
                // Wait as repeated without a Wait.
                if (pass < ShortPass)
                    repeatedWithoutWait.UnionWith(playedSinceWait);
                continue;
            }

            stepsInPass++;
            string? sound = command.Identifier;
            if (sound is null) continue;

            if (command.Keyword == "SELECT_SOUND")
            {
                chosen.Add(sound);
                files[sound] = command.Value;
                if (command.IsStereoSound) stereo.Add(sound); else stereo.Remove(sound);
                // A SELECT_SOUND without a known length forgets any earlier length, so
                // length-based hints only use the currently chosen sound.
                if (lengths != null && lengths.TryGetValue(command, out var length)) soundLengths[sound] = length;
                else soundLengths.Remove(sound);
            }
            else if (command.Keyword is "PLAY" or "RESUME")
            {
                if (command.Keyword == "PLAY" && !chosen.Contains(sound))
                    Issue($"{Label(sound)} is played before a sound is chosen for it, so nothing will play. Add a Choose sound step before the Play.");

                if (command.Keyword == "PLAY")
                {
                    // Stereo status is taken at Play time, so choosing a new sound for an id while
                    // it plays leaves its flag unchanged until the next Play.
                    if (stereo.Contains(sound)) stereoPlaying.Add(sound); else stereoPlaying.Remove(sound);
                }

                foreach (var other in playing.Where(s => s != sound).OrderBy(s => s))
                {
                    // Raised when either the playing sound or the one being started was stereo at
                    // its Play, naming the other sound if it is the stereo one.
                    string? stereoOne = stereoPlaying.Contains(other) ? other : stereoPlaying.Contains(sound) ? sound : null;
                    if (stereoOne is not null)
                        Issue($"Sound 1 and Sound 2 play at the same time, and {Label(stereoOne)}'s sound is stereo. The unit may only play a stereo sound on its own, so you may not hear both. Use mono sounds, or Stop one before playing the other.");
                }
                playing.Add(sound);
                playedSinceWait.Add(sound);
                repeatedWithoutWait.Remove(sound);

                // Resume ends here, without resetting the start time, the Volume hint or the
                // pending-pitch check.
                if (command.Keyword != "PLAY") continue;

                if (chosen.Contains(sound) && !hadVolume.Contains(sound))
                    Hint($"{Label(sound)} has no Volume step, so it plays at whatever level the unit already has for it (it may be silent). Add a Volume step before its Play to be sure it is heard.");

                playStarted[sound] = time;
                everPlayed.Add(sound);

                if (pitchedBeforePlay.Remove(sound))
                    Issue($"{Label(sound)}'s pitch is changed before it is played, and every Play resets the pitch, so that change has no effect. Put the Pitch step after the Play.");
            }
            else if (command.Keyword == "PITCH")
            {
                if (int.TryParse(command.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) &&
                    files.TryGetValue(sound, out var chosenFile) && p > PitchLimits.MaxFor(chosenFile))
                    Issue($"{Label(sound)}'s pitch is set to {p}, but its sound is a .32b file, which can't go above 0 (normal pitch). Use 0 or lower.");

                // A Pitch while the sound is playing clears any pending flag; otherwise the sound
                // waits in pitchedBeforePlay until its next Play reports it.
                if (playing.Contains(sound)) pitchedBeforePlay.Remove(sound);
                else pitchedBeforePlay.Add(sound);
            }
            else if (command.Keyword is "STOP" or "PAUSE")
            {
                string what = command.Keyword == "STOP" ? "Stop" : "Pause";

                if (!everPlayed.Contains(sound))
                    Issue($"{Label(sound)} is {(what == "Stop" ? "stopped" : "paused")} before it is ever played, so that step does nothing.");

                bool hasLength = soundLengths.TryGetValue(sound, out var length);
                TimeSpan sincePlay = TimeSpan.Zero;
                // The sound always leaves playedSinceWait here. If it was there and is either
                // marked as repeated without a Wait or started under three seconds ago, one issue
                // is raised. sincePlay is set only in the second case.
                if (playedSinceWait.Remove(sound) && (repeatedWithoutWait.Contains(sound) ||
                    playStarted.TryGetValue(sound, out var started) && (sincePlay = time - started) < ShortPass))
                {
                    string extra = hasLength ? $" (the sound is {Length(length)} long)" : "";
                    string done = what == "Stop" ? "stopped" : "paused";
                    // Removing from repeatedWithoutWait both clears the mark and picks the
                    // message: a marked sound gets the restart message, any other the
                    // stop-too-soon one.
                    Issue(!repeatedWithoutWait.Remove(sound)
                        ? $"{Label(sound)} is {done} only {Length(sincePlay)} after it starts. Add a Wait between Play and {what} to hear it{extra}."
                        : $"{Label(sound)} is repeated, then {done}, with no Wait, so each pass restarts it. Add a Wait before the Repeat so each pass has time to play{extra}.");
                }
                else if (hasLength && command.Keyword == "STOP" && !restartWarned.Contains(sound) && playStarted.TryGetValue(sound, out var when))
                {
                    var cutAfter = time - when;
                    if (cutAfter > TimeSpan.Zero && cutAfter + TimeSpan.FromMilliseconds(500) < length)
                        Hint($"{Label(sound)} is {Length(length)} long but is stopped after {Length(cutAfter)}, so the last {Length(length - cutAfter)} is cut off. Wait {Length(length)} before the Stop to hear it all.");
                }
                playing.Remove(sound);
            }
        }

        // Repeats after End are not counted here; they only add to the steps-after-End count.
        if (repeats > 1)
            Issue("This script has more than one Repeat. A script can only have one, so remove the extras or the unit may not repeat the way you expect.");

        if (stepsAfterEnd > 0)
            Issue($"{stepsAfterEnd} step{(stepsAfterEnd == 1 ? "" : "s")} after \"End of script\" will never run, because the script stops at \"End of script\". Remove them, or move End to the very end.");

        foreach (var id in chosen.Where(id => !everPlayed.Contains(id)).OrderBy(id => id))
            Issue($"{Label(id)} has a sound chosen but is never played, so you will not hear it. Add a Play for it.");

        if (commands.Count > SolraNexTimeline.MaxSteps)
            Issue($"This script has {commands.Count:N0} steps. The unit's limit is {SolraNexTimeline.MaxSteps:N0}, so the rest will not run.");

        return (issues, hints);
    }

    /// <summary>
    /// Keeps its own clock, separate from Track. It stops at the End line and starts a new pass
    /// after each Repeat.
    /// </summary>
    private static string Describe(IReadOnlyList<ScriptCommand> commands, IReadOnlyDictionary<ScriptCommand, TimeSpan>? lengths)
    {
        if (commands.Count == 0) return "There are no steps yet.";

        var lines = new StringBuilder();
        var total = TimeSpan.Zero;
        var passLength = TimeSpan.Zero;
        bool passHasWait = false;
        int passFirst = 1;
        int number = 0;
        // The Repeat step itself is charged once before the passes and once more inside each pass.
        var repeatStep = TimeSpan.FromSeconds(SolraNexTimeline.DwellSeconds);
        foreach (var command in commands)
        {
            number++;
            string at = Duration(total);
            if (command.Keyword == "END")
            {
                lines.AppendLine($"{number}. [{at}] The script ends.");
                break;
            }
            // This parse uses the default integer style, unlike Track. A Repeat that fails to
            // parse is described as an ordinary step.
            if (command.Keyword == "LOOP" && int.TryParse(command.Identifier, out var passes))
            {
                // passFirst is the step after the previous Repeat. With passFirst 1, a Repeat at
                // step 4 reads "steps 1 to 3" and one at step 2 reads "step 1".
                string range = passFirst >= number ? "nothing" : passFirst == number - 1 ? $"step {passFirst}" : $"steps {passFirst} to {number - 1}";
                var pass = passLength + repeatStep;
                // With steps worth 10 seconds and a Repeat of 2, total grows by one repeatStep
                // plus two passes of 10 seconds and a repeatStep each, reported as 3 plays in all.
                total += repeatStep + pass * passes;
                string timing = !passHasWait
                    ? $"There is no Wait in these steps, so each pass takes only {Length(pass)}; the repeats end at {Duration(total)}."
                    : $"Each pass takes {Length(pass)}; the repeats end at {Duration(total)}.";
                lines.AppendLine($"{number}. [{at}] Repeat {range} {passes} more time{(passes == 1 ? "" : "s")} ({passes + 1} plays in all). {timing}");
                passLength = TimeSpan.Zero;
                passHasWait = false;
                passFirst = number + 1;
            }
            else
            {
                string text = ScriptCommandSummary.Describe(command).Item1;
                if (command.Keyword == "SELECT_SOUND" && lengths is not null && lengths.TryGetValue(command, out var length))
                    text += $" ({Length(length)} long)";
                lines.AppendLine($"{number}. [{at}] {text}");

                var step = SolraNexTimeline.StepDuration(command);
                total += step;
                passLength += step;
                passHasWait |= command.Keyword.StartsWith("WAIT_", StringComparison.Ordinal);
            }
        }
        lines.AppendLine();
        lines.Append($"The script ends at {Duration(total)}.");
        lines.Append(" Times count every Wait and about 1 second for each other step, not how long each sound is.");
        return lines.ToString();
    }

    /// <summary>
    /// Hours are not wrapped at a day: 3725 seconds prints 1:02:05.
    /// </summary>
    private static string Duration(TimeSpan t) => $"{(int)t.TotalHours}:{t.Minutes:D2}:{t.Seconds:D2}";

    private static string Length(TimeSpan t)
    {
        // Rounds to whole seconds first, so 59.6 seconds prints 1:00 and 0.4 seconds prints "0
        // seconds".
        int seconds = (int)Math.Round(t.TotalSeconds);
        if (seconds < 60) return seconds == 1 ? "1 second" : $"{seconds} seconds";
        return $"{seconds / 60}:{seconds % 60:D2}";
    }

    /// <summary>
    /// Matches S1 and S2 in any letter case; other ids are shown as they are.
    /// </summary>
    private static string Label(string id) => id.ToUpperInvariant() switch
    {
        "S1" => "Sound 1",
        "S2" => "Sound 2",
        _ => id,
    };
}
