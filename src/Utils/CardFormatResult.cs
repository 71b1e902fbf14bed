namespace SelsaRa.App.Utils;

/// <summary>
/// Outcome of formatting the card; Message is empty on success.
/// </summary>
public sealed record CardFormatResult(bool Succeeded, string Message);
