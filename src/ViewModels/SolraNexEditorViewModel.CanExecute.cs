/*
 * Resets the editor to an unloaded state, reacts to changes in the step list, updates the
 * recording clock and decides which editing commands are enabled. Each CanAdd check and
 * CanEditCommand return CanEditScript, so that one condition enables or disables all of them
 * together. When the step list changes, the handler refreshes the script text, the sound warning,
 * the previews and the duration estimate, then re-queries the remove-all and analyze commands.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.ViewModels;

public sealed partial class SolraNexEditorViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Speed names in ascending order, as the Decoy 1 and Decoy 2 Speed choices list them; the step
    /// stores the chosen name itself.
    /// </summary>
    private static readonly string[] DecoySpeedNames =
    [
        "EXTRA-SLOW", "SLOW", "MED-SLOW", "MED", "MED-FAST", "FAST"
    ];

    /// <summary>Back to a clean state with nothing loaded.</summary>
    private void ResetEditorState()
    {
        IsDeviceConnected = false;
        IsRemoteViewAvailable = false;
        Remote.SetDevice(null);
        SupportsIndividualSpeakers = false;
        SupportsDecoyLedAndSpeed = false;
        SolraNexFileNames.Clear();
        // The empty-list flags are set false, not true, so no "nothing here" hint shows while
        // nothing is loaded at all.
        HasNoSolraNexFiles = false;
        SelectedFileName = null;
        Commands.Clear();
        HasNoCommands = false;
        SelectedCommand = null;
        IsDirty = false;
        LoadError = null;
        HasLoadError = false;
        EditError = null;
        HasEditError = false;
        UnresolvedSoundFilesWarning = null;
        HasUnresolvedSoundFilesWarning = false;
        // Runs after every flag above is cleared, so the refresh command re-checks its enablement
        // against the reset state.
        RefreshFileListCommand.NotifyCanExecuteChanged();
    }

    private void Commands_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Fires on every add, remove, move or reset of the list, so bindings to the script text
        // re-read it.
        OnPropertyChanged(nameof(ScriptText));
        UpdateUnresolvedSoundFilesWarning();
        // The step numbers in the preview texts follow the new order.
        RaisePreviewPropertiesChanged();
        // Recomputed from the whole list each time rather than adjusted by the change, so a reset
        // or reorder cannot leave a stale total.
        EstimatedDurationText = SummarizeDuration(EstimatedDuration(Commands));
        RemoveAllCommandsCommand.NotifyCanExecuteChanged();
        AnalyzeScriptCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Pluralizes by count: 1 gives "1 sound", while 0 gives "0 sounds" and 3 gives "3 sounds".
    /// </summary>
    internal static string PlaylistCountText(int count) => $"{count} sound{(count == 1 ? "" : "s")}";

    /// <summary>
    /// Ordinal and case-insensitive, so "abc" matches "ABC".
    /// </summary>
    private static bool SameIdentifier(ScriptCommand command, string identifier)
        => string.Equals(command.Identifier, identifier, StringComparison.OrdinalIgnoreCase);

    private void RecordingTimer_Tick(object? sender, EventArgs e)
    {
        // Reading the field once into a local means the null check and the elapsed read use the
        // same stopwatch, even if the field is cleared between ticks.
        Stopwatch? stopwatch = _recordingStopwatch;
        if (stopwatch != null)
        {
            RecordingElapsedText = FormatElapsed(stopwatch.Elapsed);
        }
    }

    private bool CanAddSelectSound() => CanEditScript();

    private bool CanEditCommand(ScriptCommand? command) => CanEditScript();

    private bool CanAddPlay() => CanEditScript();

    private bool CanAddStop() => CanEditScript();

    private bool CanAddPause() => CanEditScript();

    private bool CanAddVolume() => CanEditScript();

    private bool CanAddVolumeUp() => CanEditScript();

    private bool CanAddVolumeDown() => CanEditScript();

    private bool CanAddWait() => CanEditScript();

    private bool CanAddRandomWait() => CanEditScript();

    private bool CanAddLoop() => CanEditScript();

    private bool CanAddEnd() => CanEditScript();

    private bool CanAddDecoyOn() => CanEditScript();

    private bool CanAddDecoyOff() => CanEditScript();

    private bool CanAddDecoyOnOff() => CanEditScript();

    private bool CanAddDecoyLed() => CanEditScript();

    private bool CanAddDecoySpeed() => CanEditScript();

    private bool CanAddDecoyMotion() => CanEditScript();

    private bool CanAddSpkr1On() => CanEditScript();

    private bool CanAddSpkr2On() => CanEditScript();

    private bool CanAddSpkr3On() => CanEditScript();

    private bool CanAddAllSpeakersOn() => CanEditScript();

    private bool CanAddAllSpeakersOff() => CanEditScript();

    private bool CanAddAglThreshold() => CanEditScript();

    private bool CanAddPitch() => CanEditScript();

    private bool CanAddReset() => CanEditScript();

    private static bool JumpsToEnd(ScriptCommand command)
    {
        string keyword = command.Keyword;
        // Exact, case-sensitive match, so "END" and "LOOP" count but "end" does not.
        return keyword is "END" or "LOOP";
    }

    /// <summary>
    /// A readonly record struct compares by value, so two snapshots with the same three flags are
    /// equal.
    /// </summary>
    private readonly record struct ChannelAtPoint(bool HasSound, bool Playing, bool Paused);
}
