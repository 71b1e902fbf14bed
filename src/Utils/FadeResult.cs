using System.Collections.Generic;
using SelsaRa.App.Models;

namespace SelsaRa.App.Utils;

/// <summary>
/// The fade the user confirmed: the row that goes before the Play, the steps, and where they go.
/// </summary>
public sealed record FadeResult(ScriptCommand? RowBeforePlay, IReadOnlyList<ScriptCommand> Steps, FadePlacement Placement);
