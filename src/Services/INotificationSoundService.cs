/*
 * Contract for a service that plays a short ping notification sound.
 */
namespace SelsaRa.App.Services;

public interface INotificationSoundService
{
    void PlayPing();
}
