/*
 * Contract exposing the current app settings and persisting them through Save.
 */
using SelsaRa.App.Models;

namespace SelsaRa.App.Services;

public interface ISettingsService
{
    AppSettings Current { get; }

    void Save();
}
