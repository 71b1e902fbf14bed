/*
 * Contract for decoding an MP3 file into a WAV file, reporting success as a boolean.
 */
namespace SelsaRa.App.Services;

public interface IAudioDecoderService
{
    Task<bool> DecodeMp3ToWavAsync(string sourceMp3Path, string outputWavPath);
}
