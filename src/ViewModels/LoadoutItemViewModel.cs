using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.ViewModels;

/// <summary>
/// One row in the "Load saved loadout" list. Backs the row template with
/// display-prepared strings (leaning on <see cref="ByteSizeFormatter"/> for
/// the size) plus per-row Load / Export / Rename / Delete commands that
/// defer to the parent <see cref="BackupViewModel"/>.
/// </summary>
public partial class LoadoutItemViewModel : ObservableObject
{
    /// <summary>
    /// The parent holds the busy state and does the real work for every row command.
    /// </summary>
    private readonly BackupViewModel _owner;

    public LoadoutItemViewModel(LoadoutInfo info, BackupViewModel owner)
    {
        Info   = info;
        _owner = owner;
    }

    public LoadoutInfo Info { get; }

    public string Name         => Info.Name;
    public string? Note        => Info.Note;
    /// <summary>
    /// False for both a null note and an empty one.
    /// </summary>
    public bool   HasNote      => !string.IsNullOrEmpty(Info.Note);
    public string? ModelTag    => Info.Model;
    public bool   IsAutoSaved  => Info.IsAutoSaved;
    // True when the loadout carries no manifest.
    public bool   IsEarlierBackup => !Info.HasManifest;

    /// <summary>
    /// Each count picks its own singular or plural, e.g. 1 sound, 1,234 sounds, 3 categories. Only
    /// the sound count gets N0 grouping. The text is rebuilt on every read and raises no change
    /// notice, which works because Info never changes.
    /// </summary>
    public string MetaText =>
        $"Saved {Info.Created:MMM d, yyyy} · " +
        $"{Info.SoundFileCount:N0} sound{(Info.SoundFileCount == 1 ? "" : "s")} · " +
        $"{Info.CategoryCount} categor{(Info.CategoryCount == 1 ? "y" : "ies")}"  +
        $" · {Info.SolraNexFileCount} SolraNex script{(Info.SolraNexFileCount == 1 ? "" : "s")}"  +
        $" · {ByteSizeFormatter.Format(Info.SizeBytes)}";

    /// <summary>Whether this loadout targets the picked unit.</summary>
    [ObservableProperty]
    private bool _matchesUnit;

    /// <summary>Export / Rename / Delete are disabled while a panel-wide
    /// op is busy.</summary>
    private bool CanModify() => !_owner.IsBusy;

    [RelayCommand(CanExecute = nameof(CanLoad))]
    private Task LoadAsync() => _owner.LoadLoadoutAsync(Info);
    /// <summary>
    /// Load follows the parent's own load rule rather than just the busy flag.
    /// </summary>
    private bool CanLoad() => _owner.CanLoadLoadout();

    [RelayCommand(CanExecute = nameof(CanModify))]
    private Task ExportAsync() => _owner.ExportLoadoutAsync(Info);

    [RelayCommand(CanExecute = nameof(CanModify))]
    private Task RenameAsync() => _owner.RenameLoadoutAsync(Info);

    [RelayCommand(CanExecute = nameof(CanModify))]
    private Task DeleteAsync() => _owner.DeleteLoadoutAsync(Info);

    [RelayCommand]
    private void ShowInFolder() => _owner.ShowLoadoutInFolder(Info);

    /// <summary>
    /// Makes each per-row command re-evaluate its CanExecute.
    /// </summary>
    public void RefreshCommandStates()
    {
        // ShowInFolder has no CanExecute, so only these four need re-querying; the parent must
        // call this whenever IsBusy or its load rules change, because the commands do not notice
        // on their own.
        LoadCommand.NotifyCanExecuteChanged();
        ExportCommand.NotifyCanExecuteChanged();
        RenameCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
    }
}
