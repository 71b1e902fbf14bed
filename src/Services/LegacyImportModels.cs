using System.Collections.Generic;

namespace SelsaRa.App.Services;

/// <summary>
/// A folder created by a folder import, with the names of its files.
/// </summary>
public sealed record ImportedLegacyFolder(string Name, IReadOnlyList<string> FileNames);

/// <summary>Result model returned to the UI layer of legacy file import.</summary>
public sealed record LegacyImportResult(
    bool Succeeded,
    bool Cancelled,
    string Error,
    string ParentName,
    IReadOnlyList<ImportedLegacyFolder> Folders,
    int Copied,
    int Converted,
    int AlreadyPresent,
    IReadOnlyList<string> ConversionFailures,
    bool RolledBack);
