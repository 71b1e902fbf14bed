/*
 * Save, load, export and import follow one pattern. Each sets IsBusy, runs a service call with a
 * Progress that writes ProgressPercent and StatusText, and resets everything in EndOperation
 * inside finally. Save and load first check for a unit and take a lease from the device work gate;
 * export, import, rename and delete use neither. Save, export and import create a
 * CancellationTokenSource that Cancel trips, while load has none. RefreshAsync runs after a
 * completed save, load or import and after a successful rename or delete.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelsaRa.App.Models;
using SelsaRa.App.Services;
using SelsaRa.App.Utils;

namespace SelsaRa.App.ViewModels;

/// <summary>
/// The Loadouts page: saves the unit as a named loadout, lists the saved ones (marking those that
/// match the unit), loads one back onto the unit, and exports, imports, renames and deletes them.
/// Every visible "Loadout" goes through <see cref="Wording.Apply"/>.
/// </summary>
public partial class BackupViewModel : ViewModelBase
{
    private readonly ILoadoutService _loadoutService;
    private readonly IRestoreService _restoreService;
    private readonly IDeviceDetectionService _deviceDetection;
    private readonly IDeviceWorkGate _workGate;
    private readonly ISettingsService _settings;
    private readonly IInputDialogService _dialogs;
    private readonly IFolderPickerService _picker;
    /// <summary>
    /// Non-null only from the start of a save, export or import until EndOperation. Load never sets
    /// it, so Cancel stays disabled while a loadout is written to the unit.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Each RefreshAsync call increments this, so a listing that finishes after a newer one has
    /// started can recognise itself as stale.
    /// </summary>
    private int _refreshVersion;

    public BackupViewModel(
        ILoadoutService loadoutService,
        IRestoreService restoreService,
        IDeviceDetectionService deviceDetection,
        IDeviceWorkGate workGate,
        ISettingsService settings,
        IInputDialogService dialogs,
        IFolderPickerService picker)
    {
        _loadoutService = loadoutService;
        _restoreService = restoreService;
        _deviceDetection = deviceDetection;
        _workGate = workGate;
        _settings = settings;
        _dialogs = dialogs;
        _picker = picker;

        // The handlers are posted to the UI thread, whatever thread raises the event, because they
        // touch bound properties and the Loadouts collection.
        Wording.Changed += () => Dispatcher.UIThread.Post(() => OnPropertyChanged(nameof(WordingRevision)));
        _deviceDetection.DeviceConnected += (_, _) => Dispatcher.UIThread.Post(OnDeviceChanged);
        _deviceDetection.DeviceDisconnected += (_, _) => Dispatcher.UIThread.Post(OnDeviceChanged);
        // The first listing starts here without being awaited; its rows land in Loadouts when it
        // completes.
        RequestLoadoutRefresh();
    }

    public ObservableCollection<LoadoutItemViewModel> Loadouts { get; } = [];

    /// <summary>Raised when the Loadout/Playlist wording flips, so labels bound through WordingConverter are rewritten.</summary>
    public int WordingRevision => Wording.Revision;

    /// <summary>Where loadouts are kept: the chosen folder, else Documents/BELTELIX/Backup (as the coordinators resolve it).</summary>
    public string DestinationRoot => _settings.Current.BackupDestinationPath
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BELTELIX", "Backup");

    /// <summary>
    /// Changing this re-queries Save, Import and Cancel, and through OnIsBusyChanged it also
    /// rechecks the buttons on every row.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveLoadoutCommand), nameof(ImportLoadoutCommand), nameof(CancelCommand))]
    private bool _isBusy;

    /// <summary>
    /// True only once a load has been confirmed, and it spans the pause in device detection.
    /// </summary>
    [ObservableProperty]
    private bool _isRestoring;

    [ObservableProperty]
    private string _newLoadoutName = "";

    [ObservableProperty]
    private string? _newLoadoutNote;

    [ObservableProperty]
    private string _statusText = "";

    [ObservableProperty]
    private int _progressPercent;

    [ObservableProperty]
    private bool _hasNoLoadouts;

    /// <summary>
    /// Row buttons belong to each LoadoutItemViewModel, so the generated CanExecute notifications
    /// don't reach them; RefreshCommandStates is called on every row instead.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => RefreshRowCommands();

    /// <summary>
    /// Runs on both connect and disconnect. CanLoadLoadout depends on CurrentDevice, and the match
    /// marks are computed against the current unit, so both must be redone.
    /// </summary>
    private void OnDeviceChanged()
    {
        RefreshRowCommands();
        RequestLoadoutRefresh();
    }

    private void RefreshRowCommands()
    {
        foreach (var row in Loadouts)
        {
            row.RefreshCommandStates();
        }
    }

    /// <summary>Loading needs a connected unit and no other loadout work running.</summary>
    public bool CanLoadLoadout() => !IsBusy && _deviceDetection.CurrentDevice is not null;

    /// <summary>
    /// Save and import need only an idle page. Save checks for a unit inside the command, so the
    /// user gets an alert instead of a disabled button.
    /// </summary>
    private bool CanStart() => !IsBusy;

    /// <summary>
    /// Requires a token source as well as IsBusy, so a load, which sets IsBusy without creating
    /// one, can't be cancelled.
    /// </summary>
    private bool CanCancel() => IsBusy && _cancellation is not null;

    /// <summary>Re-reads the list in the background; a newer request supersedes an older one.</summary>
    public void RequestLoadoutRefresh() => _ = RefreshAsync();

    /// <summary>
    /// Takes its version before the two awaits and compares it afterwards. Example: refresh A takes
    /// version 1, refresh B takes version 2 and finishes first. When A resumes, _refreshVersion is
    /// 2, so A returns without touching Loadouts and B's rows stay.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        var version = ++_refreshVersion;
        var root = DestinationRoot;
        var loadouts = await _loadoutService.ListAsync(root);
        var device = _deviceDetection.CurrentDevice;
        // With no unit, the set is empty and every row gets MatchesUnit false. Otherwise the
        // restore service receives every loadout folder path and returns the set checked below.
        IReadOnlySet<string> matching = device is null
            ? new HashSet<string>()
            : await _restoreService.FindMatchingAsync(device, loadouts.Select(l => l.FolderPath).ToList());
        if (version != _refreshVersion)
        {
            return;
        }

        // Rows are rebuilt rather than updated, so MatchesUnit on every row comes from this
        // listing alone.
        Loadouts.Clear();
        foreach (var info in loadouts)
        {
            Loadouts.Add(new LoadoutItemViewModel(info, this) { MatchesUnit = matching.Contains(info.FolderPath) });
        }
        HasNoLoadouts = Loadouts.Count == 0;
        // DestinationRoot is computed from settings on each read, so it is announced again here to
        // let the shown path follow a changed backup folder.
        OnPropertyChanged(nameof(DestinationRoot));
    }

    /// <summary>
    /// Progress&lt;T&gt; posts its callback to the context it was created on, so when it is created
    /// from a command on the UI thread, the callback may set bound properties. Status text passes
    /// through Wording.Apply like every other visible string.
    /// </summary>
    private Progress<BackupProgress> NewProgress() => new(p =>
    {
        ProgressPercent = p.PercentComplete;
        StatusText = Wording.Apply(p.StatusText);
    });

    /// <summary>
    /// Reads CurrentDevice once, so the caller keeps that snapshot even if the unit disconnects
    /// later. A null result means the alert has already been shown.
    /// </summary>
    private async Task<ConnectedDevice?> RequireDeviceAsync()
    {
        var device = _deviceDetection.CurrentDevice;
        if (device is null)
        {
            await _dialogs.ShowAlertAsync("No unit connected", "Connect your unit first.");
        }
        return device;
    }

    /// <summary>
    /// A null lease means another operation holds the gate; the alert names it using the gate's
    /// Reason when one is set. A non-null lease is held until the caller's using scope ends.
    /// </summary>
    private async Task<IDisposable?> AcquireGateAsync(string reason)
    {
        var lease = _workGate.TryAcquire(reason);
        if (lease is null)
        {
            await _dialogs.ShowAlertAsync(
                "Please wait",
                $"Please wait for {_workGate.Reason ?? "the current operation"} to finish, then try again.");
        }
        return lease;
    }

    /// <summary>Copies the unit into a new loadout folder named after the typed name.</summary>
    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task SaveLoadoutAsync()
    {
        // The trimmed name is the one that is validated, saved and shown in the status line. A
        // validation error stops here, before the unit and gate checks.
        var name = NewLoadoutName.Trim();
        var error = _loadoutService.ValidateName(name);
        if (error is not null)
        {
            await _dialogs.ShowAlertAsync(Wording.Apply("Loadout name"), Wording.Apply(error));
            return;
        }

        var device = await RequireDeviceAsync();
        if (device is null)
        {
            return;
        }

        // The lease is taken only after the name and unit checks. As a using declaration it is
        // held until the method returns, including the closing RefreshAsync.
        using var lease = await AcquireGateAsync(Wording.Apply("saving a loadout"));
        if (lease is null)
        {
            return;
        }

        IsBusy = true;
        _cancellation = new CancellationTokenSource();
        // This explicit call is needed because setting IsBusy above re-queried CancelCommand while
        // _cancellation was still null, which left Cancel disabled.
        CancelCommand.NotifyCanExecuteChanged();
        try
        {
            // A blank or whitespace-only note is saved as no note.
            var note = string.IsNullOrWhiteSpace(NewLoadoutNote) ? null : NewLoadoutNote.Trim();
            var result = await _loadoutService.SaveAsync(
                device, DestinationRoot, name, name, note, false, NewProgress(), _cancellation.Token);
            // At most the first three failures are joined into the message.
            StatusText = Wording.Apply(result.WasCancelled
                ? "Saving the loadout was cancelled."
                : result.Succeeded
                    ? $"Saved loadout \"{name}\" ({result.FilesSaved:N0} files, {ByteSizeFormatter.Format(result.SizeBytes)})."
                    : $"The loadout wasn't saved: {string.Join("; ", result.Failures.Take(3))}");
            // The typed name and note are cleared only on success, so after a cancel or a failure
            // the user can retry without retyping.
            if (result.Succeeded)
            {
                NewLoadoutName = "";
                NewLoadoutNote = null;
            }
        }
        finally
        {
            // EndOperation sits in finally so that an exception from the service still disposes
            // the token source and clears IsBusy.
            EndOperation();
        }
        // Runs whatever the save's outcome, but is skipped if SaveAsync threw.
        await RefreshAsync();
    }

    /// <summary>Makes the unit identical to the loadout after showing what will change.</summary>
    public async Task LoadLoadoutAsync(LoadoutInfo loadout)
    {
        var device = await RequireDeviceAsync();
        if (device is null)
        {
            return;
        }

        using var lease = await AcquireGateAsync(Wording.Apply("loading a loadout"));
        if (lease is null)
        {
            return;
        }

        // No token source is created here, so Cancel stays disabled for the whole load.
        IsBusy = true;
        try
        {
            StatusText = Wording.Apply($"Checking loadout \"{loadout.Name}\"…");
            // Inspection comes before planning. A loadout with nothing loadable ends here, and the
            // finally block still clears IsBusy.
            var preview = await _restoreService.InspectAsync(device, loadout.FolderPath);
            if (!preview.IsValidBackup)
            {
                StatusText = "";
                await _dialogs.ShowAlertAsync(Wording.Apply("Can't load this loadout"),
                    Wording.Apply($"\"{loadout.Name}\" holds nothing that can be loaded onto your unit."));
                return;
            }

            var plan = await _restoreService.PlanAsync(device, loadout.FolderPath);
            StatusText = "";
            // An identical plan ends here, without asking for confirmation and without writing
            // anything.
            if (plan.IsIdentical)
            {
                await _dialogs.ShowAlertAsync(Wording.Apply("Load loadout"),
                    Wording.Apply($"Your unit already matches \"{loadout.Name}\". Nothing needs to change."));
                return;
            }

            // Example: 3 sounds to add, 1 to replace and no other changes read "3 sounds added, 1
            // replaced, 0 removed; 0 SolraNex scripts added, 0 replaced, 0 removed."
            var message = $"Loading \"{loadout.Name}\" makes your unit identical to it: " +
                          $"{plan.SoundsToAdd} sounds added, {plan.SoundsToReplace} replaced, {plan.SoundsToRemove} removed; " +
                          $"{plan.ScriptsToAdd} SolraNex scripts added, {plan.ScriptsToReplace} replaced, {plan.ScriptsToRemove} removed.";
            // Incompatible scripts are only reported; the user can still confirm the load.
            if (plan.IncompatibleScripts.Count > 0)
            {
                message += $"\n\nThese scripts use commands your unit doesn't support ({string.Join(", ", plan.IncompatibleCommands)}): " +
                           string.Join(", ", plan.IncompatibleScripts);
            }
            if (!await _dialogs.ShowConfirmAsync(Wording.Apply("Load loadout"), Wording.Apply(message), "Load"))
            {
                return;
            }

            // Detection is stopped while the restore writes to the card and restarted in finally,
            // so a RunAsync that throws doesn't leave detection off.
            IsRestoring = true;
            _deviceDetection.Stop();
            RestoreResult result;
            try
            {
                result = await _restoreService.RunAsync(device, loadout.FolderPath, NewProgress());
            }
            finally
            {
                _deviceDetection.Start();
            }
            // Called after detection restarts so that listeners re-read the rewritten card. A
            // RunAsync that throws skips this call.
            _deviceDetection.NotifyDeviceContentChanged();

            // An interrupted load lists every failure, while a finished load with problems shows
            // the count and only the first three.
            StatusText = Wording.Apply(result.WasInterrupted
                ? $"Loading \"{loadout.Name}\" stopped before it finished ({result.FilesRestored:N0} files written): {string.Join("; ", result.Failures)}"
                : result.Failures.Count == 0
                    ? $"Loaded \"{loadout.Name}\" onto your unit ({result.FilesRestored:N0} files written)."
                    : $"\"{loadout.Name}\" wasn't fully loaded ({result.FilesRestored:N0} files written), {result.Failures.Count} problem(s): {string.Join("; ", result.Failures.Take(3))}");
        }
        finally
        {
            // IsRestoring is cleared beside EndOperation, so both flags drop on every exit after
            // the lease is taken, early returns included.
            IsRestoring = false;
            EndOperation();
        }
        await RefreshAsync();
    }

    /// <summary>Writes the loadout to a zip archive the user picks.</summary>
    public async Task ExportLoadoutAsync(LoadoutInfo loadout)
    {
        // Export needs neither a connected unit nor the work gate. A cancelled save dialog returns
        // before anything turns busy.
        var zipPath = await _picker.PickSaveFileAsync(
            Wording.Apply("Export loadout"), loadout.Name + ".zip", "zip", "Zip archives");
        if (zipPath is null)
        {
            return;
        }

        IsBusy = true;
        _cancellation = new CancellationTokenSource();
        CancelCommand.NotifyCanExecuteChanged();
        try
        {
            // Unlike save and import, no RefreshAsync follows an export.
            var result = await _loadoutService.ExportAsync(loadout, zipPath, NewProgress(), _cancellation.Token);
            StatusText = Wording.Apply(result.WasCancelled
                ? "The export was cancelled."
                : result.Succeeded
                    ? $"Exported loadout \"{loadout.Name}\" to {zipPath}."
                    : $"The export failed: {result.Error}");
        }
        finally
        {
            EndOperation();
        }
    }

    /// <summary>Checks an archive, then adds it as a new loadout.</summary>
    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task ImportLoadoutAsync()
    {
        var zipPath = await _picker.PickFileAsync(Wording.Apply("Import loadout"), null, ["zip"], "Zip archives");
        if (zipPath is null)
        {
            return;
        }

        // The archive is inspected before IsBusy is set, so an invalid archive or a declined
        // confirmation leaves the page idle.
        var inspection = await _loadoutService.InspectArchiveAsync(zipPath);
        if (!inspection.IsValid)
        {
            await _dialogs.ShowAlertAsync(Wording.Apply("Can't import this file"), Wording.Apply(inspection.Error));
            return;
        }

        if (!await _dialogs.ShowConfirmAsync(
                Wording.Apply("Import loadout"),
                Wording.Apply($"Import \"{inspection.Name}\" ({inspection.Model}): {inspection.SoundFileCount:N0} sounds in " +
                              $"{inspection.CategoryCount} categories, {inspection.SolraNexFileCount} SolraNex scripts, " +
                              $"{ByteSizeFormatter.Format(inspection.SizeBytes)}?"),
                "Import"))
        {
            return;
        }

        IsBusy = true;
        _cancellation = new CancellationTokenSource();
        CancelCommand.NotifyCanExecuteChanged();
        try
        {
            // The import goes into the current DestinationRoot, the same folder that RefreshAsync
            // lists.
            var result = await _loadoutService.ImportAsync(zipPath, DestinationRoot, NewProgress(), _cancellation.Token);
            StatusText = Wording.Apply(result.WasCancelled
                ? "The import was cancelled."
                : result.Succeeded
                    ? $"Imported loadout \"{result.Name}\"."
                    : $"The import failed: {result.Error}");
        }
        finally
        {
            EndOperation();
        }
        await RefreshAsync();
    }

    /// <summary>Asks for a new name and renames the loadout.</summary>
    public async Task RenameLoadoutAsync(LoadoutInfo loadout)
    {
        // The dialog is prefilled with the current name; a null result means the user cancelled.
        var newName = await _dialogs.ShowTextInputAsync(
            Wording.Apply("Rename loadout"),
            Wording.Apply($"Enter a new name for \"{loadout.Name}\"."),
            "Rename",
            loadout.Name);
        // A name that trims to the current one counts as no change and skips validation.
        if (newName is null || newName.Trim() == loadout.Name)
        {
            return;
        }

        // RenameAsync runs only when ValidateName returns null, and whichever one returns an error
        // message has it shown. Renaming sets neither IsBusy nor the gate.
        var error = _loadoutService.ValidateName(newName.Trim())
                    ?? await _loadoutService.RenameAsync(DestinationRoot, loadout, newName.Trim());
        if (error is not null)
        {
            await _dialogs.ShowAlertAsync(Wording.Apply("Couldn't rename the loadout"), Wording.Apply(error));
            return;
        }
        await RefreshAsync();
    }

    /// <summary>Removes the loadout's folder after a confirmation.</summary>
    public async Task DeleteLoadoutAsync(LoadoutInfo loadout)
    {
        if (!await _dialogs.ShowConfirmAsync(
                Wording.Apply("Delete loadout"),
                Wording.Apply($"Delete \"{loadout.Name}\" from this computer? This can't be undone."),
                "Delete"))
        {
            return;
        }

        // A returned string is an error message; null leads to the list being re-read.
        var error = await _loadoutService.DeleteAsync(DestinationRoot, loadout);
        if (error is not null)
        {
            await _dialogs.ShowAlertAsync(Wording.Apply("Couldn't delete the loadout"), Wording.Apply(error));
            return;
        }
        await RefreshAsync();
    }

    /// <summary>Opens the loadout's folder in the file manager, or says why it couldn't.</summary>
    public void ShowLoadoutInFolder(LoadoutInfo loadout)
    {
        // The alert is started without being awaited because this method is synchronous.
        var error = _loadoutService.ShowInFolder(loadout.FolderPath);
        if (error is not null)
        {
            _ = _dialogs.ShowAlertAsync("Couldn't open the folder", error);
        }
    }

    /// <summary>Stops a running save, export or import.</summary>
    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel() => _cancellation?.Cancel();

    private void EndOperation()
    {
        // The token source is disposed and cleared before IsBusy drops, so the CanCancel re-query
        // triggered by IsBusy sees null and disables Cancel.
        _cancellation?.Dispose();
        _cancellation = null;
        // Progress resets to 0 so the next operation's bar starts empty, while StatusText keeps
        // showing the outcome.
        ProgressPercent = 0;
        IsBusy = false;
    }
}
