using System.Collections.Generic;
using SelsaRa.App.Models;

namespace SelsaRa.App.Utils;

/// <summary>
/// A read on a script: whether it has issues, a verdict, the issues found,
/// tips worth trying and a plain-language narrative.
/// </summary>
public sealed record ScriptAnalysis(
    bool HasIssues,
    string Verdict,
    IReadOnlyList<string> Issues,
    IReadOnlyList<string> Tips,
    string Narrative,
    bool IsEmpty = false);
