/*
 * Contract for ejecting a connected device, returning the outcome as a DeviceEjectResult.
 */
using SelsaRa.App.Models;

namespace SelsaRa.App.Services;

public interface IDeviceEjectService
{
    Task<DeviceEjectResult> EjectAsync(ConnectedDevice device);
}
