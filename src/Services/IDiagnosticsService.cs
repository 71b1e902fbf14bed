/*
 * Contract for building a diagnostics report, copying text, and opening the log folder.
 */
namespace SelsaRa.App.Services;

public interface IDiagnosticsService
{
    Task<string> BuildReportAsync();

    Task<bool> CopyTextAsync(string text);

    string? OpenLogFolder();
}
