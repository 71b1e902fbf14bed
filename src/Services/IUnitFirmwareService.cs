/*
 * Contract for looking up unit firmware for a device model and staging it, with progress and
 * cancellation.
 */
using SelsaRa.App.Models;

namespace SelsaRa.App.Services;

public interface IUnitFirmwareService
{
    Task<UnitFirmwareLookup> LookupAsync(DeviceModel model, CancellationToken cancellationToken);

    Task<UnitFirmwareStageResult> StageAsync(UnitFirmwareInfo info, IProgress<double>? progress, CancellationToken cancellationToken);
}
