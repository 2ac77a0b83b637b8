using TORVATRA.UsbFlasher.Models;
using TORVATRA.UsbFlasher.Services;

namespace TORVATRA.UsbFlasher.Tests;

/// <summary>Wizard step 2 (release list and server check) and step 4 (download and flash preparation).</summary>
public class FirmwareTests
{
    private static ServedFiles ReleaseServer(string update) => new ServedFiles()
        .Add("/releases/index.php", "[\"1.2.0\", \"1.10.0\", \"1.9.3\"]")
        .Add("/update", update);

    [Theory]
    [InlineData("1.9.3\n")]
    [InlineData("# TORVATRA\nversion=1.9.3\n")]
    public async Task LoadCatalog_lists_releases_newest_first_with_the_current_version_from_update(string update)
    {
        var catalog = await new FirmwareServerService(ReleaseServer(update).Client()).LoadCatalogAsync(CancellationToken.None);

        Assert.Equal("1.9.3", catalog.CurrentVersion);
        Assert.Equal(["1.10.0", "1.9.3", "1.2.0"], catalog.Releases.Select(r => r.Version));
        Assert.Equal("https://update.torvatra.example/releases/1.10.0/firmware.bin", catalog.Releases[0].Files.Single(f => f.Name == "firmware.bin").Url);
    }

    [Fact]
    public async Task LoadCatalog_fails_when_the_server_has_no_release()
    {
        var service = new FirmwareServerService(new ServedFiles().Client());

        await Assert.ThrowsAsync<InvalidDataException>(() => service.LoadCatalogAsync(CancellationToken.None));
    }

    [Fact]
    public async Task CheckRelease_is_ready_with_all_three_files_and_names_the_missing_ones_otherwise()
    {
        var server = ReleaseServer("1.10.0")
            .Add("/releases/1.10.0/bootloader.bin", new byte[300])
            .Add("/releases/1.10.0/partitions.bin", new byte[300])
            .Add("/releases/1.10.0/firmware.bin", new byte[5000])
            .Add("/releases/1.9.3/bootloader.bin", new byte[300])
            .Add("/releases/1.9.3/firmware.bin", []);
        var service = new FirmwareServerService(server.Client());
        var catalog = await service.LoadCatalogAsync(CancellationToken.None);

        var complete = await service.CheckReleaseAsync(catalog.Releases.Single(r => r.Version == "1.10.0"), CancellationToken.None);
        var incomplete = await service.CheckReleaseAsync(catalog.Releases.Single(r => r.Version == "1.9.3"), CancellationToken.None);

        Assert.True(complete.Ready);
        Assert.Equal(5000, complete.Files.Single(f => f.Name == "firmware.bin").SizeBytes);
        Assert.False(incomplete.Ready);
        Assert.Equal("partitions.bin, firmware.bin", incomplete.MissingFiles);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            service.CheckReleaseAsync(catalog.Releases.Single(r => r.Version == "1.10.0"), new CancellationToken(true)));
    }

    [Fact]
    public async Task Download_writes_the_three_files_and_the_flasher_refuses_one_that_is_gone_before_any_port_is_opened()
    {
        var server = ReleaseServer("1.10.0")
            .Add("/releases/1.10.0/bootloader.bin", [1, 2, 3])
            .Add("/releases/1.10.0/partitions.bin", [4, 5])
            .Add("/releases/1.10.0/firmware.bin", [6, 7, 8, 9]);
        var service = new FirmwareServerService(server.Client());
        var release = (await service.LoadCatalogAsync(CancellationToken.None)).Releases.Single(r => r.Version == "1.10.0");
        var cache = Directory.CreateTempSubdirectory("torvatra-cache-").FullName;
        try
        {
            await service.DownloadReleaseAsync(release, cache, null, CancellationToken.None);

            Assert.All(release.Files, f => Assert.Equal(Path.Combine(cache, "1.10.0", f.Name), f.LocalPath));
            Assert.Equal([6, 7, 8, 9], File.ReadAllBytes(release.Files.Single(f => f.Name == "firmware.bin").LocalPath!));

            File.Delete(release.Files[1].LocalPath!);
            var missing = await Assert.ThrowsAsync<FileNotFoundException>(() =>
                new Esp32NativeFlasherService().WriteAsync("COM250", release, true, null, null, CancellationToken.None));
            Assert.Contains("partitions.bin", missing.Message);
        }
        finally
        {
            Directory.Delete(cache, true);
        }
    }

    [Fact]
    public async Task Download_fails_on_a_file_the_server_does_not_have()
    {
        var service = new FirmwareServerService(ReleaseServer("1.10.0").Client());
        var release = (await service.LoadCatalogAsync(CancellationToken.None)).Releases[0];
        var cache = Directory.CreateTempSubdirectory("torvatra-cache-").FullName;
        try
        {
            var ex = await Assert.ThrowsAsync<FileNotFoundException>(() => service.DownloadReleaseAsync(release, cache, null, CancellationToken.None));
            Assert.Contains("HTTP 404", ex.Message);
            Assert.All(release.Files, f => Assert.Null(f.LocalPath));
        }
        finally
        {
            Directory.Delete(cache, true);
        }
    }

    [Fact]
    public async Task Flasher_refuses_a_release_without_downloaded_image_or_with_a_bad_address()
    {
        var flasher = new Esp32NativeFlasherService();
        var file = Path.GetTempFileName();
        try
        {
            var nothingDownloaded = new FirmwareRelease { Version = "1.0", Files = [new FlashFile { Name = "firmware.bin", Address = "0x20000" }] };
            var bootloaderOnly = new FirmwareRelease { Version = "1.0", Files = [new FlashFile { Name = "bootloader.bin", Address = "0x0", LocalPath = file }] };
            var badAddress = new FirmwareRelease { Version = "1.0", Files = [new FlashFile { Name = "firmware.bin", Address = "0x2000G", LocalPath = file }] };

            await Assert.ThrowsAsync<InvalidOperationException>(() => flasher.WriteAsync("COM250", nothingDownloaded, true, null, null, CancellationToken.None));
            await Assert.ThrowsAsync<InvalidOperationException>(() => flasher.WriteAsync("COM250", bootloaderOnly, false, null, null, CancellationToken.None));
            await Assert.ThrowsAsync<InvalidDataException>(() => flasher.WriteAsync("COM250", badAddress, true, null, null, CancellationToken.None));
        }
        finally
        {
            File.Delete(file);
        }
    }
}
