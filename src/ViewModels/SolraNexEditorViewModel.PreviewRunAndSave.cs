/*
 * Plays a range of script commands as a timed preview and writes the edited script back to the
 * connected unit. RunPreviewAsync walks the commands by index and calls itself to replay a LOOP's
 * body, checking the cancellation token and the pause flag before each command. CountDownAsync and
 * WaitWhilePausedAsync give waits the same pause and cancel handling. SaveAsync holds a lease from
 * the shared operation gate for the whole write and releases it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using SelsaRa.App.Models;

namespace SelsaRa.App.ViewModels;

public sealed partial class SolraNexEditorViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Plays the script lines from <paramref name="start"/> up to (not
    /// including) <paramref name="end"/> as a preview. A LOOP line replays
    /// the lines back to its loop start as often as it asks; END stops the
    /// preview.
    /// </summary>
    private async Task RunPreviewAsync(List<ScriptCommand> commands, int start, int end, CancellationToken token)
    {
        var index = start;
        while (index < end)
        {
            token.ThrowIfCancellationRequested();
            await WaitWhilePausedAsync(token);

            var command = commands[index];
            SetPreviewedCommand(command);

            if (command.Keyword == "LOOP")
            {
                var loopStart = FindLoopStart(commands, index);
                // A numeric Identifier gives that many passes, so "3" gives three. A missing or
                // non-numeric one gives 1, and a negative one gives 0.
                var repeats = Math.Max(0, int.TryParse(command.Identifier, out var count) ? count : 1);
                // The loopStart < index check skips the replay when the found start is not before
                // the LOOP line, so the recursion never runs an empty or reversed range.
                for (var pass = 0; pass < repeats && loopStart < index; pass++)
                {
                    await WaitOneSecondPollingAsync(token);
                    // The end is index, so the LOOP line itself is not replayed. Nested LOOPs
                    // inside the body replay their own bodies. An END inside the body returns only
                    // from this inner call, and the outer run carries on.
                    await RunPreviewAsync(commands, loopStart, index, token);
                }

                await WaitOneSecondPollingAsync(token);
                index++;
                continue;
            }

            if (command.Keyword == "END")
            {
                PreviewStatus = "Reached the end of the script.";
                return;
            }

            await PreviewStepAsync(command, token);
            // Commands whose keyword starts with WAIT_ get no extra one-second gap after their
            // step.
            if (!command.Keyword.StartsWith("WAIT_", StringComparison.Ordinal))
            {
                await WaitOneSecondPollingAsync(token);
            }

            index++;
        }
    }

    /// <summary>
    /// Writes the open script back to the connected unit, unless another
    /// operation is using the unit right now.
    /// </summary>
    private async Task SaveAsync()
    {
        var device = _connectedDevice;
        if (device is null)
        {
            return;
        }

        var fileName = SelectedFileName;
        if (fileName is null)
        {
            return;
        }

        EditError = null;
        HasEditError = false;
        // TryAcquire returns null while the gate is busy. The finally block disposes the lease
        // only when one was actually taken.
        var lease = _operationGate.TryAcquire("saving a SolraNex script");
        try
        {
            if (lease is null)
            {
                EditError = "Please wait: " + (_operationGate.Reason ?? "another operation") + " is using your unit. Click Save again when it finishes.";
                HasEditError = true;
                return;
            }

            IsSaving = true;
            var path = Path.Combine(device.SolraNexPath, fileName);
            // The background write works on a copy taken here rather than on the live Commands
            // collection.
            var commands = Commands.ToList();
            try
            {
                try
                {
                    await Task.Run(() => WriteScriptFile(path, commands));
                    // IsDirty is cleared only after a successful write. On an IO or access error
                    // the edits stay marked unsaved, and other exception types propagate.
                    IsDirty = false;
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    EditError = $"Couldn't save \"{fileName}\". Your changes are still here, so check that your unit is still connected and click Save again. ({error.Message})";
                    HasEditError = true;
                }
            }
            finally
            {
                IsSaving = false;
            }
        }
        finally
        {
            lease?.Dispose();
        }
    }

    /// <summary>Resets the import progress, shows <paramref name="status"/> and lets the UI render it.</summary>
    private async Task SetImportStatusAsync(string status, bool indeterminate)
    {
        ImportPercent = 0;
        IsImportProgressIndeterminate = indeterminate;
        ImportStatus = status;
        // Awaiting an empty callback at Render priority lets the new status render before the
        // caller continues.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);
    }

    /// <summary>Waits out <paramref name="duration"/> in small steps, showing the time left and honouring pause.</summary>
    private async Task CountDownAsync(TimeSpan duration, CancellationToken token)
    {
        var remaining = duration;
        var tick = TimeSpan.FromMilliseconds(100);
        while (remaining > TimeSpan.Zero)
        {
            token.ThrowIfCancellationRequested();
            await WaitWhilePausedAsync(token);
            PreviewStatus = $"Waiting… {remaining.TotalSeconds:0.0}s left.";
            // The last step is trimmed so the total is exact. For example, 250 ms runs as steps of
            // 100, 100 and 50 ms.
            var step = remaining < tick ? remaining : tick;
            await Task.Delay(step, token);
            remaining -= step;
        }
    }

    /// <summary>
    /// This polls every 100 ms, and a cancelled token also ends the delay with an exception.
    /// </summary>
    private async Task WaitWhilePausedAsync(CancellationToken token)
    {
        while (IsPreviewPaused)
        {
            token.ThrowIfCancellationRequested();
            await Task.Delay(100, token);
        }
    }
}
