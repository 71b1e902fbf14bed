/*
 * Tests each web service against the local test server that StandInServer starts and reaches
 * through SELSARA_SERVER_URL. Tests post data to that server to change what it serves, and Dispose
 * posts /test/reset after each test so the changes don't carry over. Pointing moves the URL for
 * one block to cover an unset or unreachable server.
 */
using SelsaRa.App.Models;
using SelsaRa.App.Services;

namespace SelsaRa.App.Tests;

/// <summary>Each web service against the stand-in server (StandInServer).</summary>
public sealed class WebServicesTests(StandInServer server) : IDisposable
{
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    public void Dispose() => server.Post("/test/reset", new { });

    [Fact]
    public async Task UpdateCheck_IsUpToDateForTheOwnVersion_AndNotConfiguredWithoutServer()
    {
        var check = new UpdateCheckService();
        // update.json advertises the app's own three-part version, so the check finds nothing
        // newer.
        var own = typeof(App).Assembly.GetName().Version!.ToString(3);
        server.Post("/test/data/update.json", new { version = own, published = "2026-01-01" });
        Assert.Equal(UpdateCheckStatus.UpToDate, (await check.CheckAsync()).Status);

        using (server.Pointing(null))
        {
            Assert.Equal(UpdateCheckStatus.NotConfigured, (await check.CheckAsync()).Status);
        }
    }

    [Fact]
    public async Task RemoteFirmware_ReportsMissingUnreachableAndDamaged()
    {
        var service = new RemoteFirmwareService();
        var lookup = await service.LookupAsync(DeviceModel.X48, Ct);
        // The real listing with a hash the file doesn't have, so staging fails and the error names
        // the SHA-256 check.
        var damaged = await service.StageAsync(lookup.Info! with { Sha256 = new string('0', 64) }, null, Ct);
        Assert.Null(damaged.Staged);
        Assert.Contains("SHA-256", damaged.Error);

        // Empty unit and remote sections leave no firmware for the model.
        server.Post("/test/data/firmware.json", new { unit = new { }, remote = new { } });
        Assert.Equal(RemoteFirmwareStatus.NotAvailable, (await service.LookupAsync(DeviceModel.X48, Ct)).Status);
        using (server.Pointing(StandInServer.DeadOrigin()))
        {
            Assert.Equal(RemoteFirmwareStatus.ServerUnreachable, (await service.LookupAsync(DeviceModel.X48, Ct)).Status);
        }

        using (server.Pointing(null))
        {
            // Unlike the update check, a firmware lookup with the URL unset reports the server as
            // unreachable.
            Assert.Equal(RemoteFirmwareStatus.ServerUnreachable, (await service.LookupAsync(DeviceModel.X48, Ct)).Status);
        }
    }

    [Fact]
    public async Task RemoteFirmware_LocalHexFile_IsStagedOnlyForItsOwnModel()
    {
        using var dir = new TempDir();
        using var http = new HttpClient();
        // The server's X360.hex is saved into a temporary folder and staged as a local file; its
        // version comes from the file, and staging refuses it for another model.
        var path = dir.Write("X360.hex", await http.GetByteArrayAsync(server.Origin + "/firmware/remote/X360.hex", Ct));

        Assert.Equal("5.19.14", RemoteFirmwareService.StageFile(path, DeviceModel.X360).Staged!.Version);
        Assert.Equal("This firmware is for the X360 TX2000, not the X48 TX2000.", RemoteFirmwareService.StageFile(path, DeviceModel.X48).Error);
    }

    [Fact]
    public async Task UnitFirmware_DeletesADamagedDownload_AndReportsMissingAndUnreachable()
    {
        var service = new UnitFirmwareService();
        var lookup = await service.LookupAsync(DeviceModel.X360, Ct);
        var damaged = await service.StageAsync(lookup.Info! with { Sha256 = new string('0', 64) }, null, Ct);
        Assert.Null(damaged.Staged);
        Assert.Contains("SHA-256", damaged.Error);
        // The failed download is also gone from the app-data firmware folder.
        Assert.False(File.Exists(Path.Combine(Utils.AppDataPaths.GetAppDataDirectory(), "firmware", lookup.Info.FileName)));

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

        // The producers' lists add up to five entries; the howl comes from one producer, with its
        // size, a 64-character hex SHA-256 and an audio hash.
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
        // The library from the server keeps six active entries, and Old Howl.wav is dropped.
        Assert.Equal(6, library.Entries.Count);
        Assert.DoesNotContain(library.Entries, e => e.FileName == "Old Howl.wav");
    }
}
