/*
 * Contract for checking for app updates and opening a download page by URL.
 */
namespace SelsaRa.App.Services;

public interface IUpdateCheckService
{
    Task<UpdateCheckResult> CheckAsync();

    bool TryOpenDownloadPage(string url);
}
