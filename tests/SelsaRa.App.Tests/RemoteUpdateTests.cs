using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using HidSharp;
using Microsoft.Extensions.DependencyInjection;
using RemoteStandIn;
using SelsaRa.App.Models;
using SelsaRa.App.Services;
using SelsaRa.App.Utils.RemoteFirmware;
using SelsaRa.App.Views;

namespace SelsaRa.App.Tests;

/// <summary>Updating the TX2000 remote with the stand-in server's firmware and the stand-in remote.</summary>
public sealed class RemoteUpdateTests
{
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    [AvaloniaFact]
    public async Task UpdateRemoteFirmware_DownloadsAndFlashesTheFirmware_ToDone()
    {
        var remote = new StandInRemote();
        RemoteBootloaderDevice.Devices = new StandInDeviceList(remote);
        var owner = new Window();
        owner.Show();
        // The coordinator finds its dialog's owner in the desktop lifetime.
        var mainWindow = TestApp.UseMainWindow(owner);
        try
        {
            // Not awaited here: RunAsync keeps running while its dialog is open and only completes
            // after OK is clicked, so it is awaited at the end.
            var run = App.Services!.GetRequiredService<RemoteUpdateCoordinator>().RunAsync();
            var dialog = await TestApp.Until(() => owner.OwnedWindows.OfType<RemoteUpdateDialog>().FirstOrDefault());
            dialog.FindControl<RadioButton>("X48Radio")!.IsChecked = true;
            var start = dialog.FindControl<Button>("StartButton")!;
            // The test waits for Start to become enabled before it reads either status text.
            await TestApp.Until(() => start.IsEnabled);
            Assert.StartsWith("Latest X48 TX2000 firmware: 3.07.02 (August 30, 2026).", dialog.FindControl<TextBlock>("FirmwareStatusText")!.Text);
            Assert.Equal("Your remote is connected and ready.", dialog.FindControl<TextBlock>("RemoteStatusText")!.Text);

            TestApp.Click(dialog, "StartButton");
            var result = dialog.FindControl<TextBlock>("ResultText")!;
            await TestApp.Until(() => result.IsVisible);
            Assert.StartsWith("Done.", result.Text);
            Assert.EndsWith("its screen should show V3.07.02.", result.Text);
            Assert.True(remote.Started);

            TestApp.Click(dialog, "OkButton");
            await run;
        }
        finally
        {
            mainWindow.Dispose();
            RemoteBootloaderDevice.Devices = DeviceList.Local;
            owner.Close();
        }
    }

    [Fact]
    public async Task FlashOverRemoteHidLink_ReportsARemoteThatDoesNotAnswer_AndACrcMismatch()
    {
        var service = new RemoteFirmwareService();
        var image = (await service.StageAsync((await service.LookupAsync(DeviceModel.X360, Ct)).Info!, null, Ct)).Staged!.Image;
        var remote = new StandInRemote(StandInMode.Silent);

        using (var link = new RemoteHidLink(remote))
        {
            // A 200 ms version-reply timeout keeps the silent case short. The stage BeforeErase,
            // together with the "Nothing was changed" message, shows the session gave up before
            // any erase.
            var silent = await new BootloaderSession(link) { VersionReplyTimeout = TimeSpan.FromMilliseconds(200) }.FlashAsync(image, null, Ct);
            Assert.Equal((false, FlashStage.BeforeErase), (silent.Succeeded, silent.Stage));
            Assert.StartsWith("The remote didn't answer. Nothing was changed.", silent.Message);
        }

        remote.Mode = StandInMode.WrongCrc;
        using (var link = new RemoteHidLink(remote))
        {
            var mismatch = await new BootloaderSession(link).FlashAsync(image, null, Ct);
            Assert.False(mismatch.Succeeded);
            // Every record was sent before the failure, so the mismatch is reported by the check
            // after the transfer, not during it.
            Assert.Equal(image.Records.Count, mismatch.RecordsSent);
            Assert.StartsWith("What the remote stored doesn't match the file", mismatch.Message);
            Assert.False(remote.Started);
        }
    }
}
