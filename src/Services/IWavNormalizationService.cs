using SelsaRa.App.Models;

namespace SelsaRa.App.Services;

/// <summary>
/// Contract for preparing a WAV for a device audio spec; an optional callback signals that
/// conversion is starting.
/// </summary>
public interface IWavNormalizationService
{
    Task<WavNormalizationResult> PrepareAsync(string sourcePath, DeviceAudioSpec spec, Action? conversionStarting = null);
}
