using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SelsaRa.App.Models;

namespace SelsaRa.App.Views;

/// <summary>
/// Guides the owner through the TX2000 firmware setup, then waits until the owner presses Start.
/// The caller reports the transfer with <see cref="ShowProgress"/> and <see cref="ShowResult"/>.
/// </summary>
public partial class RemoteUpdateDialog : Window
{
    /// <summary>
    /// Completed at most once: TrySetResult lets Start and closing race without throwing, and
    /// whichever comes first decides the result.
    /// </summary>
    private readonly TaskCompletionSource<bool> _started = new();
    /// <summary>
    /// While set, both Escape and window closing are refused, so the transfer cannot be abandoned
    /// halfway.
    /// </summary>
    private bool _busy;
    private bool _remoteReady;
    private bool _firmwareReady;
    private DeviceModel? _chosen;

    /// <summary>Raised when the owner selects a remote model.</summary>
    public event Action<DeviceModel>? ModelChosen;

    /// <summary>Raised with the .hex path selected by the owner.</summary>
    public event Action<string>? FileChosen;

    public RemoteUpdateDialog()
    {
        InitializeComponent();
    }

    /// <summary>Completes with true when the user presses Start, or with false when the dialog closes first.</summary>
    public Task<bool> WaitForStartAsync() => _started.Task;

    /// <summary>Checks the radio button of the given model.</summary>
    public void SelectModel(DeviceModel model)
    {
        var radio = model == DeviceModel.X48 ? X48Radio : X360Radio;
        radio.IsChecked = true;
    }

    /// <summary>
    /// Only the newly checked radio counts; without this check the event would also fire for a
    /// button being unchecked.
    /// </summary>
    private void OnModelToggled(RadioButton radio, DeviceModel model)
    {
        if (radio.IsChecked != true)
            return;

        _chosen = model;
        ModelChosen?.Invoke(model);
    }

    /// <summary>Updates the remote connection row and the Start state.</summary>
    public void SetRemoteStatus(string text, bool ready)
    {
        RemoteStatusText.Text = text;
        RemoteDot.Fill = Brush(ready ? "SuccessBrush" : "TextMutedBrush");
        _remoteReady = ready;
        UpdateSetupState();
    }

    /// <summary>
    /// Updates the firmware row, its progress bar and the retry action, then the Start state.
    /// </summary>
    public void SetFirmwareStatus(string text, bool ready, bool busy = false, double? percent = null, bool canRetry = false)
    {
        FirmwareStatusText.Text = text;
        FirmwareDot.Fill = Brush(ready ? "SuccessBrush" : "TextMutedBrush");
        FirmwareProgress.IsVisible = busy;
        // With no percentage yet the bar spins indeterminately; once a value arrives it shows real
        // progress.
        FirmwareProgress.IsIndeterminate = busy && percent is null;
        // A null percent keeps the previous value rather than resetting the bar to zero.
        if (percent is not null)
            FirmwareProgress.Value = percent.Value;
        RetryButton.IsVisible = canRetry;
        _firmwareReady = ready;
        UpdateSetupState();
    }

    /// <summary>
    /// Falls back to gray when the theme lacks the key, so a missing resource never leaves a dot
    /// unpainted.
    /// </summary>
    private IBrush Brush(string key) => this.TryFindResource(key, out var resource) && resource is IBrush brush
        ? brush
        : Brushes.Gray;

    private void UpdateSetupState()
    {
        // Start needs both rows ready; the hint below names the first missing step in order:
        // model, then firmware, then remote.
        StartButton.IsEnabled = _remoteReady && _firmwareReady;
        StartHintText.Text = _chosen is null
            ? "Choose your remote above to get started."
            : !_firmwareReady
                ? "Waiting for the firmware to be ready."
                : !_remoteReady
                    ? "Waiting for your remote: follow the steps above."
                    : string.Empty;
        // The hint is hidden when it is empty, which happens only once everything is ready.
        StartHintText.IsVisible = StartHintText.Text.Length > 0;
    }

    private async Task BrowseFirmwareAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose the TX2000 firmware file",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Firmware file (.hex)") { Patterns = new[] { "*.hex" } } }
        });
        // Files without a local path, or a cancelled picker, yield null and are ignored silently.
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (path is not null)
            FileChosen?.Invoke(path);
    }

    /// <summary>Switches from setup to progress and blocks closing while the caller writes the firmware.</summary>
    public void ShowProgress(double percent, string headline, string detail)
    {
        // Set first so a close request arriving mid-update is already refused.
        _busy = true;
        SetupPanel.IsVisible = false;
        ResultText.IsVisible = false;
        CancelButton.IsVisible = false;
        StartButton.IsVisible = false;
        OkButton.IsVisible = false;
        ProgressPanel.IsVisible = true;
        Progress.IsIndeterminate = false;
        Progress.Value = percent;
        HeadlineText.Text = headline;
        DetailText.Text = detail;
    }

    /// <summary>
    /// Shows the terminal result and only then unlocks closing.
    /// </summary>
    public void ShowResult(string message, bool showTip = false)
    {
        ResultTipText.IsVisible = showTip;
        // Cleared here, not earlier, so closing unlocks only after the final result is visible.
        _busy = false;
        SetupPanel.IsVisible = false;
        ProgressPanel.IsVisible = false;
        CancelButton.IsVisible = false;
        StartButton.IsVisible = false;
        ResultText.Text = message;
        ResultText.IsVisible = true;
        OkButton.IsVisible = true;
        OkButton.Focus();
    }

    private void OkClicked(object? sender, RoutedEventArgs e) => Close();
    private void CancelClicked(object? sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Fire-and-forget: the click handler cannot await, and the picker result is delivered through
    /// FileChosen.
    /// </summary>
    private void BrowseClicked(object? sender, RoutedEventArgs e) => _ = BrowseFirmwareAsync();
    private void StartClicked(object? sender, RoutedEventArgs e) => _started.TrySetResult(true);
    private void RetryClicked(object? sender, RoutedEventArgs e)
    {
        // Retry raises ModelChosen again for the current model, letting the caller restart
        // firmware preparation.
        if (_chosen is { } model)
            ModelChosen?.Invoke(model);
    }
    private void X48Toggled(object? sender, RoutedEventArgs e) => OnModelToggled(X48Radio, DeviceModel.X48);
    private void X360Toggled(object? sender, RoutedEventArgs e) => OnModelToggled(X360Radio, DeviceModel.X360);
    private void OnKey(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && !_busy)
            Close();
    }

    /// <summary>
    /// Cancelling here covers the title bar, system close and Close calls alike while the transfer
    /// runs.
    /// </summary>
    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_busy)
        {
            e.Cancel = true;
            return;
        }
        // Resolves a pending wait with false so a caller waiting on Start is not left hanging
        // after the window closes.
        _started.TrySetResult(false);
    }
}
