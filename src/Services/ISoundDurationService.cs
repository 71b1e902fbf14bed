/*
 * Contract returning a file's duration, or null when none is given.
 */
namespace SelsaRa.App.Services;

public interface ISoundDurationService
{
    TimeSpan? GetDuration(string filePath);
}
