// Launcher for the stand-in remote: hands SelsaRa a device list holding the simulated TX2000 remote in its
// bootloader (StandInRemote.cs) and starts the program. SELSARA_REMOTE_MODE=Silent or WrongCrc makes the remote misbehave.
using SelsaRa.App.Services;

namespace RemoteStandIn;

static class Launcher
{
    [STAThread]
    static void Main(string[] args)
    {
        var mode = Enum.Parse<StandInMode>(Environment.GetEnvironmentVariable("SELSARA_REMOTE_MODE") ?? nameof(StandInMode.Normal), true);
        RemoteBootloaderDevice.Devices = new StandInDeviceList(new StandInRemote(mode));
        // Program is internal to the app; its Main is called as it is.
        typeof(SelsaRa.App.App).Assembly.GetType("SelsaRa.App.Program")!.GetMethod("Main")!.Invoke(null, [args]);
    }
}
