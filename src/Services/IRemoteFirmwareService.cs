/*
 * Contract for looking up remote firmware for a device model and staging it, reporting progress as
 * a double, and cancellable.
 */
using SelsaRa.App.Models;

namespace SelsaRa.App.Services;

public interface IRemoteFirmwareService
{
    Task<RemoteFirmwareLookup> LookupAsync(DeviceModel model, CancellationToken cancellationToken);

    Task<StageResult> StageAsync(RemoteFirmwareInfo info, IProgress<double>? progress, CancellationToken cancellationToken);
}
