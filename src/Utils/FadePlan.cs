using System;
using System.Collections.Generic;
using SelsaRa.App.Models;

namespace SelsaRa.App.Utils;

/// <summary>
/// The steps a fade would add, or the reason it can't be built (<see cref="Error"/>).
/// </summary>
public sealed record FadePlan(
    IReadOnlyList<ScriptCommand> Commands,
    int ChangeSteps,
    int WaitSteps,
    TimeSpan Duration,
    string? Error,
    ScriptCommand? RowBeforePlay,
    FadePlacement Placement,
    bool AddsPlay,
    FadeKind Kind,
    bool LeadIn)
{
    /// <summary>
    /// Every step the plan adds to the script, the row placed before the Play included.
    /// </summary>
    public int TotalSteps => Commands.Count + (RowBeforePlay is null ? 0 : 1);

    public static FadePlan Fail(string error) =>
        new([], 0, 0, TimeSpan.Zero, error, null, FadePlacement.None, false, FadeKind.Volume, false);
}
