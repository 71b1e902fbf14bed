using System.IO.Compression;
using System.Security.Cryptography;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using SelsaRa.App.Models;
using SelsaRa.App.Services;
using SelsaRa.App.ViewModels;

namespace SelsaRa.App.Tests;

/// <summary>Each web service against the stand-in server (StandInServer).</summary>
public sealed class WebServicesTests(StandInServer server) : IDisposable
{
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    public void Dispose() => server.Post("/test/reset", new { });

    [AvaloniaFact]
    public async Task UpdateBanner_ShowsTheNewerVersionTheServerPublishes()
    {
        Assert.NotNull(App.Services);
        var main = App.Services!.GetRequiredService<MainWindowViewModel>();

        await StandInServer.Until(() => main.IsUpdateAvailable);
        Assert.Equal("Version 1.1.0 is available (published 2026-11-20).", main.UpdateMessage);
        Assert.True(main.HasUpdateDownloadUrl);
    }

    [Fact]
    public async Task UpdateCheck_IsUpToDateForTheOwnVersion_AndNotConfiguredWithoutServer()
    {
        var check = new UpdateCheckService();
        var own = typeof(App).Assembly.GetName().Version!.ToString(3);
        server.Post("/test/data/update.json", new { version = own, published = "2026-01-01" });
        Assert.Equal(UpdateCheckStatus.UpToDate, (await check.CheckAsync()).Status);

        using (server.Pointing(null))
        {
            Assert.Equal(UpdateCheckStatus.NotConfigured, (await check.CheckAsync()).Status);
        }
    }

    [Fact]
    public async Task RemoteFirmware_StagesTheServersHex_AndReportsMissingUnreachableAndDamaged()
    {
        var service = new RemoteFirmwareService();
        var lookup = await service.LookupAsync(DeviceModel.X48, Ct);
        Assert.Equal(RemoteFirmwareStatus.Available, lookup.Status);

        var progress = new StandInServer.Progress();
        var staged = (await service.StageAsync(lookup.Info!, progress, Ct)).Staged!;
        Assert.Equal("3.07.02", staged.Version);
        Assert.Equal(0x9D001E00u, staged.Image.StartAddress);
        Assert.Equal(100, progress.Values[^1]);

        var damaged = await service.StageAsync(lookup.Info! with { Sha256 = new string('0', 64) }, null, Ct);
        Assert.Null(damaged.Staged);
        Assert.Contains("SHA-256", damaged.Error);

        server.Post("/test/data/firmware.json", new { unit = new { }, remote = new { } });
        Assert.Equal(RemoteFirmwareStatus.NotAvailable, (await service.LookupAsync(DeviceModel.X48, Ct)).Status);
        using (server.Pointing(StandInServer.DeadOrigin()))
        {
            Assert.Equal(RemoteFirmwareStatus.ServerUnreachable, (await service.LookupAsync(DeviceModel.X48, Ct)).Status);
        }

        using (server.Pointing(null))
        {
            Assert.Equal(RemoteFirmwareStatus.ServerUnreachable, (await service.LookupAsync(DeviceModel.X48, Ct)).Status);
        }
    }

    [Fact]
    public async Task RemoteFirmware_LocalHexFile_IsStagedOnlyForItsOwnModel()
    {
        using var dir = new TempDir();
        using var http = new HttpClient();
        var path = dir.Write("X360.hex", await http.GetByteArrayAsync(server.Origin + "/firmware/remote/X360.hex", Ct));

        Assert.Equal("5.19.14", RemoteFirmwareService.StageFile(path, DeviceModel.X360).Staged!.Version);
        Assert.Equal("This firmware is for the X360 TX2000, not the X48 TX2000.", RemoteFirmwareService.StageFile(path, DeviceModel.X48).Error);
    }

    [Fact]
    public async Task UnitFirmware_DownloadsAndChecksTheFile_AndDeletesADamagedOne()
    {
        var service = new UnitFirmwareService();
        var lookup = await service.LookupAsync(DeviceModel.X360, Ct);
        Assert.Equal(RemoteFirmwareStatus.Available, lookup.Status);
        Assert.Equal(("2.14.0", "X360.BIN"), (lookup.Info!.Version, lookup.Info.FileName));

        var staged = (await service.StageAsync(lookup.Info, null, Ct)).Staged!;
        Assert.Equal(lookup.Info.Sha256, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(staged.Path))), ignoreCase: true);

        var damaged = await service.StageAsync(lookup.Info with { Sha256 = new string('0', 64) }, null, Ct);
        Assert.Null(damaged.Staged);
        Assert.False(File.Exists(staged.Path));

        server.Post("/test/data/firmware.json", new { unit = new { }, remote = new { } });
        Assert.Equal(RemoteFirmwareStatus.NotAvailable, (await service.LookupAsync(DeviceModel.X360, Ct)).Status);
        using (server.Pointing(StandInServer.DeadOrigin()))
        {
            Assert.Equal(RemoteFirmwareStatus.ServerUnreachable, (await service.LookupAsync(DeviceModel.X360, Ct)).Status);
        }
    }

    [Fact]
    public async Task ChecksumCatalog_MergesEachProducersList()
    {
        var catalog = await new SoundChecksumCatalogService().FetchAsync(Ct);

        Assert.Equal(5, catalog.Count);
        var howl = Assert.Single(catalog.FindByName("Lone Howl.wav"));
        Assert.Equal(("lex", 88244L, 64), (howl.Producer, howl.Size, howl.Sha256.Length));
        Assert.NotNull(howl.AudioSha256);
        Assert.Equal("fox", Assert.Single(catalog.FindByName("Woodpecker.xfp")).Producer);
    }

    [Fact]
    public async Task LibraryExport_ComesFromTheServer_KeepingActiveEntriesOnly()
    {
        var library = await new AutoSortService(new PlaylistService()).LoadLibraryAsync();

        Assert.Equal("live BELTELIX sound library", library.SourceDescription);
        Assert.Equal(6, library.Entries.Count);
        Assert.DoesNotContain(library.Entries, e => e.FileName == "Old Howl.wav");
    }

    [Fact]
    public async Task SoundStore_LogsIn_ListsOnlyPurchasedPacks_AndDownloadsTheZip()
    {
        var store = new SoundStoreApiService();
        var refused = await store.LoginAsync("hunter@example.com", "wrong");
        Assert.Equal((false, "Wrong e-mail address or password."), (refused.Success, refused.ErrorMessage));
        var login = await store.LoginAsync("hunter@example.com", "stand-in");
        Assert.True(login.Success);

        var before = await store.GetPurchasedSoundPacksAsync(login.ApiKey!);
        Assert.True(before.Success);
        Assert.Empty(before.Packs);
        server.Post("/test/purchases", new { dlc_id = "PREY-MIX" });
        var pack = Assert.Single((await store.GetPurchasedSoundPacksAsync(login.ApiKey!)).Packs);
        Assert.Equal("PREY-MIX", pack.DlcId);
        Assert.Equal(["Birds/Woodpecker.xfp", "Rabbit/Cottontail Distress.wav"], pack.Files);

        using var dir = new TempDir();
        var progress = new StandInServer.Progress();
        await store.DownloadSoundPackAsync(login.ApiKey!, "PREY-MIX", dir.PathOf("pack.zip"), progress);
        using (var zip = ZipFile.OpenRead(dir.PathOf("pack.zip")))
        {
            Assert.Equal(pack.Files, zip.Entries.Select(e => e.FullName).Order());
        }

        Assert.Equal(100, progress.Values[^1]);
        Assert.True((await store.GetPurchasedSoundPacksAsync("stale-key")).CredentialRejected);
    }
}
