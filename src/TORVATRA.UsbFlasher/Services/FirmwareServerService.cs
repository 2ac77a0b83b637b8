/*
 * Finds firmware releases on an HTTP release server, describes each one as a fixed three-image
 * flash package, checks that the images can be reached, and downloads them into a local folder.
 * LoadCatalogAsync merges the versions from the release index with the version named by the update
 * file, filters them with IsSafeVersionSegment, sorts them newest first with
 * VersionStringComparer, and turns each one into a FirmwareRelease through BuildRelease.
 * CheckReleaseAsync and DownloadReleaseAsync then work on such a release and expect its Files to
 * hold the bootloader, partition table and application images. Every request goes through one
 * shared HttpClient, and AddCacheBuster appends a timestamp query to each URL.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using TORVATRA.UsbFlasher.Models;

namespace TORVATRA.UsbFlasher.Services;

public sealed class FirmwareServerService
{
    /// <summary>
    /// The URLs below are built by plain concatenation, so BaseUrl must end with a slash, and
    /// ReleasesUrl keeps one so version folders and index names can be appended directly.
    /// </summary>
    public const string BaseUrl = "https://update.torvatra.example/";
    public const string VersionUrl = BaseUrl + "update";
    public const string ReleasesUrl = BaseUrl + "releases/";
    public const string ReleasesIndexUrl = ReleasesUrl + "index.php";

    /// <summary>
    /// Shared by every request, including the three probes that CheckReleaseAsync runs at the same
    /// time.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>
    /// Without an injected client, one is created that follows redirects and gives up after 12
    /// seconds; that timeout surfaces as TaskCanceledException, which the readers below catch.
    /// </summary>
    public FirmwareServerService(HttpClient? httpClient = null)
    {
        _http = httpClient ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = true })
        {
            Timeout = TimeSpan.FromSeconds(12)
        };
        // These defaults are also applied to an injected client, so its shared headers are changed
        // too.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(AppVersionInfo.UserAgent);
        _http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
    }

    /// <summary>
    /// Reads the index first and then the current version; a 404 on the update file yields an empty
    /// current version, but other HTTP failures or invalid content there abort the whole load.
    /// Example: index ["1.2.0","1.10.0"] and update file "1.3.0" give 1.10.0, 1.3.0, 1.2.0 with
    /// CurrentVersion 1.3.0.
    /// </summary>
    public async Task<FirmwareCatalog> LoadCatalogAsync(CancellationToken cancellationToken)
    {
        var versions = await ReadReleaseVersionsAsync(cancellationToken);
        var currentVersion = await ReadCurrentVersionAsync(cancellationToken, allowMissing: true);
        if (!string.IsNullOrWhiteSpace(currentVersion) &&
            !versions.Contains(currentVersion, StringComparer.OrdinalIgnoreCase))
        {
            versions.Add(currentVersion);
        }

        // The comparer orders numeric parts as numbers, so 1.10.0 sorts above 1.9.2.
        versions = versions
            .Where(IsSafeVersionSegment)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(v => v, VersionStringComparer.Instance)
            .ToList();

        if (versions.Count == 0)
        {
            throw new InvalidDataException("Auf dem TORVATRA Server wurden keine Firmware-Releases gefunden.");
        }

        // With no update file, the highest sorted version becomes current; in the example above
        // that is 1.10.0.
        if (string.IsNullOrWhiteSpace(currentVersion))
        {
            currentVersion = versions[0];
        }

        var releases = versions.Select(BuildRelease).ToList();
        return new FirmwareCatalog { CurrentVersion = currentVersion, Releases = releases };
    }

    /// <summary>
    /// Single throws if a file name is missing from Files or appears twice. The three probes are
    /// started before any is awaited, so they run at the same time.
    /// </summary>
    public async Task<ServerPackageCheck> CheckReleaseAsync(FirmwareRelease release, CancellationToken cancellationToken)
    {
        if (release is null || string.IsNullOrWhiteSpace(release.Version))
        {
            throw new InvalidDataException("Keine Firmwareversion ausgewählt.");
        }

        // Probes report HTTP and network failures as results instead of throwing, so WhenAll
        // faults only on cancellation or on other exception types.
        var bootloaderProbe = CheckFileAsync("bootloader.bin", release.Files.Single(f => f.Name == "bootloader.bin").Url, 256, cancellationToken);
        var partitionsProbe = CheckFileAsync("partitions.bin", release.Files.Single(f => f.Name == "partitions.bin").Url, 256, cancellationToken);
        var firmwareProbe = CheckFileAsync("firmware.bin", release.Files.Single(f => f.Name == "firmware.bin").Url, 4096, cancellationToken);
        await Task.WhenAll(bootloaderProbe, partitionsProbe, firmwareProbe);

        // VersionSource is built from fixed host and path text, not from ReleasesUrl, so it does
        // not follow changes to BaseUrl.
        var check = new ServerPackageCheck
        {
            Version = release.Version,
            VersionSource = $"update.torvatra.example/releases/{release.Version}/",
            Release = release
        };

        var files = new List<ServerFileCheck>(3);
        // The tasks have already finished after WhenAll; awaiting them here only unwraps the
        // results in a fixed order.
        files.Add(ToPublicCheck(await bootloaderProbe));
        files.Add(ToPublicCheck(await partitionsProbe));
        files.Add(ToPublicCheck(await firmwareProbe));

        check.Files = files;
        return check;
    }

    /// <summary>
    /// Downloads the files one after another into destinationRoot/&lt;version&gt;. Progress covers
    /// 12 to 30 percent of an overall scale, split evenly between the files. Example: the second of
    /// three files starts at 12 + 1*18/3 = 18 with a span of 6, so halfway through it reports 21.
    /// </summary>
    public async Task DownloadReleaseAsync(
        FirmwareRelease release,
        string destinationRoot,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (release.Files.Count != 3)
        {
            throw new InvalidDataException("Das ausgewählte Serverpaket ist unvollständig.");
        }

        var releaseRoot = Path.Combine(destinationRoot, SafeFileName(release.Version));
        Directory.CreateDirectory(releaseRoot);

        for (var index = 0; index < release.Files.Count; index++)
        {
            // Cancellation is checked between files and is also passed into each read and write.
            cancellationToken.ThrowIfCancellationRequested();
            var firmwareFile = release.Files[index];
            var localPath = Path.Combine(releaseRoot, firmwareFile.Name);
            var baseProgress = 12 + (index * 18.0 / release.Files.Count);
            var progressSpan = 18.0 / release.Files.Count;

            progress?.Report(new OperationProgress(
                baseProgress,
                "Installationsdateien werden geladen",
                $"{release.Version} · {firmwareFile.Name}"));

            // ResponseHeadersRead streams the body to disk instead of buffering the whole image in
            // memory.
            using var response = await _http.GetAsync(AddCacheBuster(firmwareFile.Url), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                throw new FileNotFoundException(
                    $"{firmwareFile.Name} für Version {release.Version} liegt nicht auf dem TORVATRA Server (HTTP {(int)response.StatusCode}).");
            }

            // ContentLength can be null, for example with chunked transfer; then no per-chunk
            // progress is sent and the length check below is skipped.
            var expectedLength = response.Content.Headers.ContentLength;
            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
            // FileMode.Create overwrites any earlier copy of the file in the release folder.
            await using var output = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
            var buffer = new byte[81920];
            long written = 0;

            while (true)
            {
                var read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
                // The loop ends only when the stream reports zero bytes.
                if (read <= 0) break;

                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                written += read;
                if (expectedLength is > 0)
                {
                    // Clamping keeps the report inside this file's span even when the server sends
                    // more bytes than it announced.
                    var fileFraction = Math.Clamp((double)written / expectedLength.Value, 0, 1);
                    progress?.Report(new OperationProgress(
                        baseProgress + (progressSpan * fileFraction),
                        "Installationsdateien werden geladen",
                        $"{firmwareFile.Name} · {fileFraction:P0}"));
                }
            }

            // An empty body is rejected even when no length header was sent.
            if (written <= 0)
            {
                throw new InvalidDataException($"{firmwareFile.Name} wurde leer vom Server geladen.");
            }

            if (expectedLength is > 0 && written != expectedLength.Value)
            {
                throw new IOException($"{firmwareFile.Name} wurde nicht vollständig geladen.");
            }

            // LocalPath is set only after the file has been fully written and has passed both
            // checks.
            firmwareFile.LocalPath = localPath;
        }
    }

    /// <summary>
    /// Accepts either a plain body such as "1.4.2" or key=value lines, where the first line keyed
    /// version or latest wins: "channel=stable\nversion=1.4.2" yields "1.4.2". If a body contains
    /// '=' but no such key, the whole text is kept and then fails validation, because '=' is not an
    /// allowed character.
    /// </summary>
    private async Task<string> ReadCurrentVersionAsync(CancellationToken cancellationToken, bool allowMissing = false)
    {
        using var response = await _http.GetAsync(AddCacheBuster(VersionUrl), HttpCompletionOption.ResponseContentRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            if (allowMissing && response.StatusCode == HttpStatusCode.NotFound)
            {
                return string.Empty;
            }
            throw new HttpRequestException($"Die Datei /update konnte nicht gelesen werden (HTTP {(int)response.StatusCode}).");
        }

        var text = (await response.Content.ReadAsStringAsync(cancellationToken)).Trim();
        if (text.Contains('='))
        {
            // Splitting on both CR and LF with trimmed entries handles both Windows and Unix line
            // endings.
            foreach (var line in text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var separatorIndex = line.IndexOf('=');
                if (separatorIndex < 0) continue;
                var key = line[..separatorIndex].Trim();
                var value = line[(separatorIndex + 1)..].Trim();
                if (key.Equals("version", StringComparison.OrdinalIgnoreCase) ||
                    key.Equals("latest", StringComparison.OrdinalIgnoreCase))
                {
                    text = value;
                    break;
                }
            }
        }

        if (!IsSafeVersionSegment(text))
        {
            throw new InvalidDataException("Die Datei /update enthält keine gültige Firmwareversion.");
        }

        return text;
    }

    /// <summary>
    /// Tries index.php and then index.json, parsing each body as JSON first and as an HTML listing
    /// second; the first candidate that yields any version wins. Failing responses and the listed
    /// exceptions move on to the next candidate. The releases directory itself is the last resort,
    /// and an empty list leaves the decision to LoadCatalogAsync.
    /// </summary>
    private async Task<List<string>> ReadReleaseVersionsAsync(CancellationToken cancellationToken)
    {
        string[] candidates =
        [
            ReleasesIndexUrl,
            ReleasesUrl + "index.json"
        ];

        foreach (var candidate in candidates)
        {
            try
            {
                using var response = await _http.GetAsync(AddCacheBuster(candidate), HttpCompletionOption.ResponseContentRead, cancellationToken);
                if (!response.IsSuccessStatusCode)
                {
                    continue;
                }

                var content = await response.Content.ReadAsStringAsync(cancellationToken);
                // Starts empty so that a JSON parse failure falls through to HTML parsing.
                var parsed = new List<string>();
                try
                {
                    parsed = ParseReleaseJson(content);
                }
                catch (System.Text.Json.JsonException)
                {
                    // Fall through to HTML parsing.
                }

                // Also covers valid JSON that contained no usable version.
                if (parsed.Count == 0)
                {
                    parsed = ParseReleaseDirectoryHtml(content);
                }

                if (parsed.Count > 0)
                {
                    return parsed;
                }
            }
            catch (Exception ex) when (
                ex is HttpRequestException or TaskCanceledException or IOException or System.Text.Json.JsonException or InvalidDataException)
            {
                // Try next candidate.
            }
        }

        try
        {
            using var response = await _http.GetAsync(AddCacheBuster(ReleasesUrl), HttpCompletionOption.ResponseContentRead, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                // The result of this last fallback is returned even when it is empty.
                return ParseReleaseDirectoryHtml(await response.Content.ReadAsStringAsync(cancellationToken));
            }
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // No discovered releases are available.
        }

        return [];
    }

    /// <summary>
    /// Accepts a top-level array of strings, or an object whose "releases" array holds strings or
    /// objects with a string "version". Any other shape yields an empty list. Example:
    /// {"releases":[{"version":"2.0.1"},"2.0.0"]} gives ["2.0.1","2.0.0"]. Non-JSON input such as
    /// HTML throws JsonException, which the caller catches.
    /// </summary>
    private static List<string> ParseReleaseJson(string json)
    {
        using var document = System.Text.Json.JsonDocument.Parse(json);
        var root = document.RootElement;
        var detected = new List<string>();

        if (root.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var item in root.EnumerateArray())
            {
                if (item.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    detected.Add(item.GetString() ?? string.Empty);
                }
            }
        }
        else if (root.ValueKind == System.Text.Json.JsonValueKind.Object &&
                 root.TryGetProperty("releases", out var releasesElement) &&
                 releasesElement.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var item in releasesElement.EnumerateArray())
            {
                if (item.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    detected.Add(item.GetString() ?? string.Empty);
                }
                else if (item.ValueKind == System.Text.Json.JsonValueKind.Object &&
                         item.TryGetProperty("version", out var versionElement) &&
                         versionElement.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    detected.Add(versionElement.GetString() ?? string.Empty);
                }
            }
        }

        // Null strings were turned into empty ones above and are dropped here; first-seen order is
        // kept and nothing is sorted.
        return detected
            .Where(IsSafeVersionSegment)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Matches href values that start with a name segment followed by a slash and at most one more
    /// segment: href="1.4.2/" and href="1.4.2/firmware.bin" both yield 1.4.2, while absolute paths
    /// or links with queries do not match.
    /// </summary>
    private static List<string> ParseReleaseDirectoryHtml(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return [];
        }

        var matches = System.Text.RegularExpressions.Regex.Matches(
            html,
            @"href\s*=\s*[""'](?<v>[A-Za-z0-9._-]+)/(?:[A-Za-z0-9._-]+)?[""']",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        var candidates = new List<string>();
        foreach (System.Text.RegularExpressions.Match match in matches)
        {
            var versionCandidate = WebUtility.HtmlDecode(match.Groups["v"].Value).Trim();
            if (!IsSafeVersionSegment(versionCandidate))
            {
                continue;
            }

            // Requiring a digit drops the parent link "../", whose captured "..", and plain folder
            // names otherwise pass the character check.
            if (!versionCandidate.Any(char.IsDigit))
            {
                continue;
            }

            candidates.Add(versionCandidate);
        }

        return candidates.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Every version gets the same ESP32-S3 layout with 16MB QIO flash at 80m; only the download
    /// URLs vary. The erase regions cover 0x9000–0xEFFF and 0x10000–0x11FFF. The version is escaped
    /// because IsSafeVersionSegment also lets non-ASCII letters through.
    /// </summary>
    private static FirmwareRelease BuildRelease(string version)
    {
        var releasePath = ReleasesUrl + Uri.EscapeDataString(version) + "/";
        return new FirmwareRelease
        {
            Version = version,
            Channel = "stable",
            Chip = "esp32s3",
            FlashSize = "16MB",
            FlashMode = "qio",
            FlashFreq = "80m",
            SourceLabel = "TORVATRA Release-Server",
            Notes = "Vollständige TORVATRA Installation aus dem Release-Archiv.",
            Files =
            [
                new FlashFile { Name = "bootloader.bin", Address = "0x0000", Url = releasePath + "bootloader.bin" },
                new FlashFile { Name = "partitions.bin", Address = "0x8000", Url = releasePath + "partitions.bin" },
                new FlashFile { Name = "firmware.bin", Address = "0x20000", Url = releasePath + "firmware.bin" }
            ],
            EraseRegions =
            [
                new FlashEraseRegion { Name = "NVS", Address = "0x9000", Size = "0x6000" },
                new FlashEraseRegion { Name = "OTA-Auswahl", Address = "0x10000", Size = "0x2000" }
            ]
        };
    }

    /// <summary>
    /// Turns HTTP errors, network errors and timeouts into unavailable results carrying the reason,
    /// but lets them propagate once the caller's token is cancelled. Size comes from Content-Length
    /// and is null when the server sends none.
    /// </summary>
    private async Task<ProbeResult> CheckFileAsync(string name, string url, int prefixBytes, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _http.GetAsync(AddCacheBuster(url), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return new ProbeResult(name, url, false, null, $"HTTP {(int)response.StatusCode}");
            }

            var totalLength = response.Content.Headers.ContentLength;
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            // The buffer is clamped to 1–4096 bytes. A single read may return fewer bytes than
            // that, which is still enough to prove the file is not empty.
            var buffer = new byte[Math.Max(1, Math.Min(prefixBytes, 4096))];
            var read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
            if (read <= 0)
            {
                return new ProbeResult(name, url, false, totalLength, "Datei ist leer");
            }

            return new ProbeResult(name, url, true, totalLength, "vorhanden");
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or IOException) && !cancellationToken.IsCancellationRequested)
        {
            return new ProbeResult(name, url, false, null, ex.Message);
        }
    }

    /// <summary>
    /// Appends cb= with the current Unix time in milliseconds, using '&amp;' when the URL already
    /// has a query, so each request URL differs and caches along the way are bypassed.
    /// </summary>
    private static string AddCacheBuster(string url)
    {
        var separator = url.Contains('?') ? '&' : '?';
        return url + separator + "cb=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Allows 1 to 64 characters, each a letter, a digit, '-', '.' or '_'. Slashes are therefore
    /// excluded, so a version cannot add path segments to URLs or folder names.
    /// char.IsLetterOrDigit accepts Unicode letters as well as ASCII ones.
    /// </summary>
    private static bool IsSafeVersionSegment(string? version)
    {
        if (string.IsNullOrWhiteSpace(version) || version.Length > 64)
        {
            return false;
        }
        return version.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_');
    }

    /// <summary>
    /// Replaces every character the platform forbids in file names with '_'; versions that pass
    /// IsSafeVersionSegment normally come through unchanged.
    /// </summary>
    private static string SafeFileName(string value)
    {
        return new string(value.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
    }

    /// <summary>
    /// Splits on '.', '-' and '_' and compares token by token: tokens are compared as numbers when
    /// both parse as int, otherwise by case-insensitive ordinal comparison. A token that overflows
    /// int is compared as text, so "10000000000" sorts below "9". A version with extra tokens sorts
    /// higher: "1.2" &lt; "1.2.1", and likewise "1.2.0" &lt; "1.2.0-beta".
    /// </summary>
    private sealed class VersionStringComparer : IComparer<string>
    {
        public static VersionStringComparer Instance { get; } = new();

        public int Compare(string? x, string? y)
        {
            // Nulls sort below every string.
            if (ReferenceEquals(x, y)) return 0;
            if (x is null) return -1;
            if (y is null) return 1;

            var xTokens = Tokenize(x);
            var yTokens = Tokenize(y);
            var maxLength = Math.Max(xTokens.Count, yTokens.Count);

            for (var i = 0; i < maxLength; i++)
            {
                if (i >= xTokens.Count) return -1;
                if (i >= yTokens.Count) return 1;

                var xToken = xTokens[i];
                var yToken = yTokens[i];
                if (int.TryParse(xToken, out var xNumber) && int.TryParse(yToken, out var yNumber))
                {
                    var numberOrder = xNumber.CompareTo(yNumber);
                    if (numberOrder != 0) return numberOrder;
                    continue;
                }

                var textOrder = string.Compare(xToken, yToken, StringComparison.OrdinalIgnoreCase);
                if (textOrder != 0) return textOrder;
            }

            return 0;
        }

        private static List<string> Tokenize(string value)
        {
            return value.Split(['.', '-', '_'], StringSplitOptions.RemoveEmptyEntries).ToList();
        }
    }

    /// <summary>
    /// Internal probe result; ToPublicCheck copies it field by field into the public
    /// ServerFileCheck model.
    /// </summary>
    private sealed record ProbeResult(string Name, string Url, bool Available, long? SizeBytes, string Detail);

    private static ServerFileCheck ToPublicCheck(ProbeResult probe) =>
        new()
        {
            Name = probe.Name,
            Url = probe.Url,
            Available = probe.Available,
            SizeBytes = probe.SizeBytes,
            Detail = probe.Detail
        };
}
