using System.Security.Cryptography;
using TORVATRA.UsbFlasher.Services;

namespace TORVATRA.UsbFlasher.Tests;

/// <summary>The tool's own self-update against an update file the test serves.</summary>
public class ToolUpdateTests
{
    private static readonly string OtherSha = Convert.ToHexString(SHA256.HashData([1, 2, 3]));

    [Fact]
    public async Task A_newer_version_gives_the_update_with_its_download_url()
    {
        var server = new ServedFiles().Add("/tools/update", $"version=99.1.0\nfile=TORVATRA.UsbFlasher-99.exe\nsha256={OtherSha.ToLowerInvariant()}\n");
        using var service = new ToolUpdateService(server.Client());

        var update = await service.CheckForUpdateAsync(null, CancellationToken.None);

        Assert.NotNull(update);
        Assert.Equal(("99.1.0", "TORVATRA.UsbFlasher-99.exe", OtherSha), (update.Version, update.FileName, update.Sha256));
        Assert.Equal("https://updates.example/tools/TORVATRA.UsbFlasher-99.exe", update.DownloadUrl);
    }

    [Fact]
    public async Task The_current_version_or_an_unreachable_update_file_gives_no_update()
    {
        var log = new List<string>();
        using var current = new ToolUpdateService(new ServedFiles().Add("/tools/update", "version=" + ToolUpdateService.CurrentVersion).Client());
        using var missing = new ToolUpdateService(new ServedFiles().Client());

        Assert.Null(await current.CheckForUpdateAsync(log.Add, CancellationToken.None));
        Assert.Null(await missing.CheckForUpdateAsync(log.Add, CancellationToken.None));
        Assert.Contains(log, l => l.StartsWith("Tool-Updateprüfung übersprungen:", StringComparison.Ordinal) && l.Contains("HTTP 404"));
    }

    [Fact]
    public async Task Download_is_refused_without_sha256_or_when_the_file_differs()
    {
        var server = new ServedFiles().Add("/tools/TORVATRA.UsbFlasher.exe", new byte[70 * 1024]);
        using var service = new ToolUpdateService(server.Client());

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            service.DownloadAndLaunchAsync(new ToolUpdateInfo("99.0.0", "TORVATRA.UsbFlasher.exe", "", "unused"), null, CancellationToken.None));
        var ex = await Assert.ThrowsAsync<InvalidDataException>(() =>
            service.DownloadAndLaunchAsync(new ToolUpdateInfo("99.0.0", "TORVATRA.UsbFlasher.exe", OtherSha, "unused"), null, CancellationToken.None));
        Assert.Equal("SHA-256-Prüfung des Tool-Updates ist fehlgeschlagen.", ex.Message);
    }
}
