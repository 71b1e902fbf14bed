/*
 * Contract for converting one source audio file asynchronously, with the backUpOriginal flag
 * defaulting to true.
 */
using SelsaRa.App.Models;

namespace SelsaRa.App.Services;

public interface IAudioConversionService
{
    Task<AudioConversionResult> ConvertAsync(string sourceFilePath, bool backUpOriginal = true);
}
