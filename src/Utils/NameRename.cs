namespace SelsaRa.App.Utils;

/// <summary>
/// One sound-file rename.
/// </summary>
public sealed record NameRename(string OldPath, string NewPath, string OldRelativePath, string NewName);

/// <summary>
/// A file left as it is, with the reason it was not renamed.
/// </summary>
public sealed record NameSkip(string RelativePath, string Reason);
