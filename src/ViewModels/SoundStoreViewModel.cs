using System.Collections.ObjectModel;
using System.IO.Compression;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelsaRa.App.Models;
using SelsaRa.App.Services;

namespace SelsaRa.App.ViewModels;

/// <summary>
/// The Sound Store page: sign in (the key is kept for next time), list the purchased packs, download
/// a pack unpacked into the sounds folder the Current Playlist page browses, and sign out.
/// </summary>
public partial class SoundStoreViewModel : ViewModelBase
{
    /// <summary>
    /// Each pack is unpacked into a subfolder here, named by its DlcId.
    /// </summary>
    private static readonly string SoundsFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BELTELIX", "Sounds");

    private readonly ISoundStoreApiService _api;
    private readonly ISoundStoreCredentialStore _credentials;
    private string? _apiKey;

    public SoundStoreViewModel(ISoundStoreApiService api, ISoundStoreCredentialStore credentials)
    {
        _api = api;
        _credentials = credentials;
        // The field is set directly so construction raises no change notification. Packs load
        // without awaiting, so the constructor doesn't wait on the network.
        _apiKey = credentials.LoadApiKey();
        _isSignedIn = _apiKey is not null;
        if (_isSignedIn)
        {
            _ = LoadPacksAsync();
        }
    }

    public ObservableCollection<SoundPack> Packs { get; } = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand), nameof(RefreshCommand), nameof(DownloadCommand))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSignedOut))]
    private bool _isSignedIn;

    [ObservableProperty]
    private string _username = "";

    [ObservableProperty]
    private string _password = "";

    [ObservableProperty]
    private string _statusText = "";

    [ObservableProperty]
    private double _downloadPercent;

    [ObservableProperty]
    private bool _hasNoPacks;

    public bool IsSignedOut => !IsSignedIn;

    private bool CanWork() => !IsBusy;

    /// <summary>Signs in and keeps the key for the next start.</summary>
    [RelayCommand(CanExecute = nameof(CanWork))]
    private async Task SignInAsync()
    {
        IsBusy = true;
        StatusText = "Signing in…";
        try
        {
            // The username is trimmed, but the password is sent exactly as typed.
            var result = await _api.LoginAsync(Username.Trim(), Password);
            // A success without a key is handled like a failure, and the user stays signed out.
            if (!result.Success || result.ApiKey is null)
            {
                StatusText = result.ErrorMessage ?? "Signing in failed.";
                return;
            }

            _apiKey = result.ApiKey;
            _credentials.SaveApiKey(result.ApiKey);
            Password = "";
            IsSignedIn = true;
            StatusText = "";
        }
        finally
        {
            // Reset before loading packs, because LoadPacksAsync sets and clears IsBusy on its
            // own.
            IsBusy = false;
        }
        await LoadPacksAsync();
    }

    [RelayCommand(CanExecute = nameof(CanWork))]
    private Task RefreshAsync() => LoadPacksAsync();

    /// <summary>Lists the purchased packs; a refused key signs out so the user signs in again.</summary>
    private async Task LoadPacksAsync()
    {
        if (_apiKey is null)
        {
            return;
        }

        IsBusy = true;
        StatusText = "Loading your sound packs…";
        try
        {
            var result = await _api.GetPurchasedSoundPacksAsync(_apiKey);
            // SignOut clears the status text, so the expiry message has to be set after it.
            if (result.CredentialRejected)
            {
                SignOut();
                StatusText = "Your sign-in has expired. Please sign in again.";
                return;
            }
            if (!result.Success)
            {
                StatusText = result.ErrorMessage ?? "Your sound packs couldn't be loaded.";
                return;
            }

            // The list is replaced only on success. A failed load leaves the previous packs shown.
            Packs.Clear();
            foreach (var pack in result.Packs)
            {
                Packs.Add(pack);
            }
            // True only after a successful load that returned nothing, never before the first
            // load.
            HasNoPacks = Packs.Count == 0;
            StatusText = "";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Downloads the pack's zip and unpacks it into Documents/BELTELIX/Sounds/&lt;pack&gt;.</summary>
    [RelayCommand(CanExecute = nameof(CanWork))]
    private async Task DownloadAsync(SoundPack pack)
    {
        if (_apiKey is null)
        {
            return;
        }

        IsBusy = true;
        DownloadPercent = 0;
        StatusText = $"Downloading {pack.DlcId}…";
        // A fresh GUID in the name keeps downloads from colliding with each other or with leftover
        // files.
        var zipPath = Path.Combine(Path.GetTempPath(), $"selsara-pack-{Guid.NewGuid():N}.zip");
        try
        {
            await _api.DownloadSoundPackAsync(_apiKey, pack.DlcId, zipPath,
                new Progress<double>(p => DownloadPercent = p));
            var destination = Path.Combine(SoundsFolder, pack.DlcId);
            // Re-downloading overwrites files with the same names. Other files already in the pack
            // folder stay.
            await Task.Run(() => ZipFile.ExtractToDirectory(zipPath, destination, overwriteFiles: true));
            StatusText = $"{pack.DlcId} was downloaded to {destination}.";
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            StatusText = $"{pack.DlcId} couldn't be downloaded: {ex.Message}";
        }
        finally
        {
            // File.Delete does not throw when the file doesn't exist, so this is fine after a
            // download that never wrote the zip.
            File.Delete(zipPath);
            IsBusy = false;
        }
    }

    /// <summary>Forgets the stored key.</summary>
    [RelayCommand]
    private void SignOut()
    {
        // Also called by LoadPacksAsync when the server rejects the stored key.
        _credentials.Clear();
        _apiKey = null;
        Packs.Clear();
        // Reset so the signed-out page doesn't show the empty-list state.
        HasNoPacks = false;
        IsSignedIn = false;
        StatusText = "";
    }
}
