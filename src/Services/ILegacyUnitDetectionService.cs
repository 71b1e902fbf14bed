/*
 * Contract for watching for legacy units: Start and Stop monitoring, CurrentUnit exposes a scan or
 * null, and events report detection and removal.
 */
using SelsaRa.App.Utils;

namespace SelsaRa.App.Services;

public interface ILegacyUnitDetectionService
{
    LegacyUnitScan? CurrentUnit { get; }

    event EventHandler<LegacyUnitScan>? LegacyUnitDetected;

    event EventHandler? LegacyUnitRemoved;

    void Start();

    void Stop();
}
