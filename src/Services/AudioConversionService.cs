/*
 * Turns a sound into a WAV the unit plays, in place. An MP3 is decoded to a sibling .wav, then
 * optionally backed up and deleted; a failed delete still counts as success and reports the
 * leftover path. Any other file goes to the normalizer against the firmware spec: NotNeeded
 * returns the source unchanged, Converted copies the temporary output over the source after any
 * backup, and every other outcome fails.
 */
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Services;

/// <summary>
/// Converts a sound on the computer, in its own folder, to a WAV the unit plays: an MP3 is decoded
/// to WAV, a WAV or XFP the unit can't play is normalized. The original is backed up first when
/// asked (to the app-data "Originals" folder), then removed.
/// </summary>
public sealed class AudioConversionService(IAudioDecoderService decoder, IWavNormalizationService normalizer) : IAudioConversionService
{
    public async Task<AudioConversionResult> ConvertAsync(string sourceFilePath, bool backUpOriginal = true)
    {
        if (!File.Exists(sourceFilePath)) return new AudioConversionResult(false, null, null, "the file wasn't found.");
        if (Path.GetExtension(sourceFilePath).Equals(".mp3", StringComparison.OrdinalIgnoreCase))
        {
            var outputPath = Path.ChangeExtension(sourceFilePath, ".wav");
            // Refuses rather than overwrite an existing WAV of the same name, for example "a.wav"
            // beside "a.mp3".
            if (File.Exists(outputPath)) return new AudioConversionResult(false, null, null, $"\"{Path.GetFileName(outputPath)}\" already exists.");
            if (!await decoder.DecodeMp3ToWavAsync(sourceFilePath, outputPath)) return new AudioConversionResult(false, null, null, "the MP3 couldn't be decoded.");
            // The backup is made before the delete, so the original is copied while it still
            // exists.
            if (backUpOriginal) await Task.Run(() => BackUp(sourceFilePath));
            try
            {
                File.Delete(sourceFilePath);
                return new AudioConversionResult(true, outputPath, null, null);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The WAV was written, so a locked original still counts as success; its path is
                // returned so the caller can report it.
                return new AudioConversionResult(true, outputPath, sourceFilePath, null);
            }
        }

        var result = await normalizer.PrepareAsync(sourceFilePath, DeviceAudioSpec.FromFirmware);
        try
        {
            switch (result.Outcome)
            {
                case WavNormalizationOutcome.NotNeeded:
                    return new AudioConversionResult(true, sourceFilePath, null, null);
                case WavNormalizationOutcome.Converted:
                    await Task.Run(() =>
                    {
                        // The backup must come before the overwrite on the next line, or the
                        // original content is lost.
                        if (backUpOriginal) BackUp(sourceFilePath);
                        // Same name, so the converted copy replaces the original.
                        File.Copy(result.OutputPath!, sourceFilePath, overwrite: true);
                    });
                    return new AudioConversionResult(true, sourceFilePath, null, null);
                default:
                    return new AudioConversionResult(false, null, null, result.ErrorMessage ?? "the file couldn't be read as audio.");
            }
        }
        finally
        {
            // Runs for every outcome, including when the backup or the copy throws.
            result.DeleteTemp();
        }
    }

    private static void BackUp(string sourceFilePath)
    {
        var folder = Directory.CreateDirectory(Path.Combine(AppDataPaths.GetAppDataDirectory(), "Originals")).FullName;
        var name = Path.GetFileNameWithoutExtension(sourceFilePath);
        var target = Path.Combine(folder, Path.GetFileName(sourceFilePath));
        // Finds a free name: if "x.wav" is taken, it tries "x (2).wav", then "x (3).wav", and so
        // on.
        for (var n = 2; File.Exists(target); n++) target = Path.Combine(folder, $"{name} ({n}){Path.GetExtension(sourceFilePath)}");
        File.Copy(sourceFilePath, target);
    }
}
