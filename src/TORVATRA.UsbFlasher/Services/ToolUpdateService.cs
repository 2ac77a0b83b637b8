/*
 * Checks a fixed server location for a newer version of the running program, then downloads,
 * verifies and starts it. CheckForUpdateAsync reads and validates a small text descriptor through
 * ReadDescriptorAsync and compares its version with CurrentVersion. DownloadAndLaunchAsync streams
 * the file into a per-version folder under local application data and checks its size and SHA-256.
 * It then checks the embedded file version and the Authenticode signature and publisher, and only
 * after that starts the file through the shell. CheckDownloadAndLaunchAsync chains both steps, and
 * the shared HttpClient is the only instance state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace TORVATRA.UsbFlasher.Services;

/// <summary>
/// Aktualisierungsdienst fuer dieses Installationsprogramm.
/// </summary>
public sealed class ToolUpdateService : IDisposable
{
    public const string BaseUrl = "https://updates.example/tools/";
    public const string UpdateUrl = BaseUrl + "update";
    public const string DefaultToolFile = "TORVATRA.UsbFlasher.exe";

    /// <summary>
    /// Shared by the descriptor request and the file download; released in Dispose.
    /// </summary>
    private readonly HttpClient _http;

    public ToolUpdateService(HttpClient? httpClient = null)
    {
        _http = httpClient ?? new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = true,
            AutomaticDecompression = System.Net.DecompressionMethods.All
        });
        // The headers go onto the client's default headers, so an injected client also sends them
        // with its other requests.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(AppVersionInfo.UserAgent);
        _http.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
    }

    public static string CurrentVersion
    {
        get
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // Version.Build is -1 when the assembly version has only two parts, so Math.Max turns
            // 1.2 into "1.2.0" rather than "1.2.-1"; the revision part is dropped.
            return version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
        }
    }

    /// <summary>
    /// Returns null, and logs the reason, when the descriptor can't be read or holds no newer
    /// version; only the four listed exception types are turned into a skip, and any other
    /// exception reaches the caller.
    /// </summary>
    public async Task<ToolUpdateInfo?> CheckForUpdateAsync(Action<string>? log, CancellationToken cancellationToken)
    {
        UpdateDescriptor descriptor;
        try
        {
            descriptor = await ReadDescriptorAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidDataException)
        {
            // TaskCanceledException covers both the eight-second limit in ReadDescriptorAsync and
            // cancellation by the caller, so both end as a skipped check.
            log?.Invoke("Tool-Updateprüfung übersprungen: " + ex.Message);
            return null;
        }

        // The versions are compared numerically, so remote 1.10.0 beats current 1.9.2. Remote
        // "1.3" against current "1.3.0" is not newer, because Version(1,3) has Build -1 and sorts
        // below Version(1,3,0).
        if (!IsNewer(descriptor.Version, CurrentVersion))
        {
            log?.Invoke("Tool-Updateprüfung: Version " + CurrentVersion + " ist aktuell.");
            return null;
        }

        // The file name already passed IsSafeExeFile, so escaping changes only characters outside
        // the plain ASCII set that it allows.
        string downloadUrl = BaseUrl + Uri.EscapeDataString(descriptor.FileName);
        log?.Invoke("Neue Tool-Version " + descriptor.Version + " verfügbar: " + downloadUrl);
        return new ToolUpdateInfo(descriptor.Version, descriptor.FileName, descriptor.Sha256, downloadUrl);
    }

    public async Task<bool> DownloadAndLaunchAsync(ToolUpdateInfo update, Action<string>? log, CancellationToken cancellationToken)
    {
        // The hash comparison in DownloadAsync needs a hash, so an update without one is refused
        // here before anything is downloaded.
        if (string.IsNullOrWhiteSpace(update.Sha256))
        {
            throw new InvalidDataException("Für die automatische Installation fehlt SHA-256. Bitte den angezeigten Download-Link verwenden.");
        }

        var descriptor = new UpdateDescriptor(update.Version, update.FileName, update.Sha256);
        // Returns the final path only after the size and hash checks, so every later check runs on
        // a complete, hash-matched file.
        string path = await DownloadAsync(descriptor, log, cancellationToken);
        // Rejects an executable whose embedded version is lower than the announced one; the
        // signature check runs after this and must also pass before the file is started.
        VerifyDownloadedVersion(path, descriptor.Version);
        string signer = VerifyAuthenticodeSignature(path);
        log?.Invoke("Authenticode-Signatur des Updates ist gültig: " + signer + ".");

        var psi = new ProcessStartInfo(path)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(path) ?? Environment.CurrentDirectory
        };
        // The shell start does not wait for the new process; a null result is turned into an
        // IOException.
        _ = Process.Start(psi) ?? throw new IOException("Windows konnte die heruntergeladene Tool-Version nicht starten.");
        log?.Invoke("Tool-Update " + descriptor.Version + " wurde geprüft und geöffnet.");
        return true;
    }

    public async Task<bool> CheckDownloadAndLaunchAsync(Action<string>? log, CancellationToken cancellationToken)
    {
        var update = await CheckForUpdateAsync(log, cancellationToken);
        // Returns false without downloading when there is no newer version or when the update's
        // CanAutoInstall is false.
        if (update is null || !update.CanAutoInstall) return false;
        return await DownloadAndLaunchAsync(update, log, cancellationToken);
    }

    private async Task<UpdateDescriptor> ReadDescriptorAsync(CancellationToken cancellationToken)
    {
        // The linked source ends on either the caller's token or eight seconds, whichever comes
        // first.
        using var checkTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        checkTimeout.CancelAfter(TimeSpan.FromSeconds(8));

        // ResponseContentRead buffers the whole small descriptor before any parsing, so the
        // timeout also covers reading the body.
        using var response = await _http.GetAsync(AddCacheBuster(UpdateUrl), HttpCompletionOption.ResponseContentRead, checkTimeout.Token);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"{UpdateUrl} antwortet mit HTTP {(int)response.StatusCode}.");
        }

        string raw = (await response.Content.ReadAsStringAsync(checkTimeout.Token)).Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            throw new InvalidDataException("Die Tool-Update-Datei ist leer.");
        }

        string version = string.Empty;
        string fileName = DefaultToolFile;
        string? sha256 = null;
        // A body without any '=' is taken as a bare version such as "1.4.2". The file name then
        // stays DefaultToolFile and no hash is set, so such an update can't pass the hash check in
        // DownloadAndLaunchAsync.
        if (!raw.Contains('='))
        {
            version = raw.Trim();
        }
        else
        {
            // Lines starting with '#' or ';' are comments, lines without a key before '=' are
            // skipped, and unknown keys are ignored. For a repeated key the last line wins, so
            // "version=1.4.1" followed by "latest=1.4.2" yields 1.4.2.
            foreach (var line in raw.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith('#') || trimmed.StartsWith(';'))
                {
                    continue;
                }

                int separator = trimmed.IndexOf('=');
                if (separator <= 0)
                {
                    continue;
                }

                string key = trimmed[..separator].Trim();
                string value = trimmed[(separator + 1)..].Trim();

                if (key.Equals("version", StringComparison.OrdinalIgnoreCase) ||
                    key.Equals("latest", StringComparison.OrdinalIgnoreCase))
                    version = value;
                else if (key.Equals("file", StringComparison.OrdinalIgnoreCase) ||
                         key.Equals("filename", StringComparison.OrdinalIgnoreCase))
                    fileName = value;
                else if (key.Equals("sha256", StringComparison.OrdinalIgnoreCase))
                    sha256 = value;
            }
        }

        // Only the parse result is checked; the descriptor keeps the raw text, for example
        // "v1.4.2-beta", which SafePathSegment later uses as a folder name.
        if (!TryParseVersion(version, out _))
        {
            throw new InvalidDataException("Die Tool-Update-Datei enthält keine gültige Version.");
        }
        if (!IsSafeExeFile(fileName))
        {
            throw new InvalidDataException("Die Tool-Update-Datei enthält keinen gültigen EXE-Dateinamen.");
        }
        // An absent hash is allowed here; a present one must be 64 hex digits and is stored in
        // upper case.
        if (!string.IsNullOrWhiteSpace(sha256) && !IsSha256(sha256))
        {
            throw new InvalidDataException("Der SHA-256-Wert in der Tool-Update-Datei ist ungültig.");
        }

        return new UpdateDescriptor(version, fileName, string.IsNullOrWhiteSpace(sha256) ? null : sha256.ToUpperInvariant());
    }

    private async Task<string> DownloadAsync(UpdateDescriptor descriptor, Action<string>? log, CancellationToken cancellationToken)
    {
        // Turns a version such as "1.4.2+build" into the folder name "1.4.2_build", so the
        // announced text can't leave the updates folder.
        string versionFolder = SafePathSegment(descriptor.Version);
        string dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TORVATRA", "UsbInstaller", "updates", versionFolder);
        Directory.CreateDirectory(dir);
        string finalPath = Path.Combine(dir, descriptor.FileName);
        // The download goes to a ".download" file and is renamed only after the hash matches, so
        // the final name never holds a partial or unverified file.
        string tempPath = finalPath + ".download";
        try
        {
            // Removes leftovers from an earlier failed attempt; a file that can't be deleted is
            // instead truncated by FileMode.Create below.
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
        catch
        {
        }

        string downloadUrl = BaseUrl + Uri.EscapeDataString(descriptor.FileName);
        using var downloadTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The five-minute limit covers the request, the copy loop and the hash computation,
        // because all of them use this token.
        downloadTimeout.CancelAfter(TimeSpan.FromMinutes(5));

        // ResponseHeadersRead streams the body in 128 KiB blocks instead of buffering the whole
        // executable in memory.
        using var response = await _http.GetAsync(AddCacheBuster(downloadUrl), HttpCompletionOption.ResponseHeadersRead, downloadTimeout.Token);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Tool-Datei {descriptor.FileName} konnte nicht geladen werden (HTTP {(int)response.StatusCode}).");
        }

        long? expectedLength = response.Content.Headers.ContentLength;
        await using (var input = await response.Content.ReadAsStreamAsync(downloadTimeout.Token))
        await using (var output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true))
        {
            byte[] buffer = new byte[128 * 1024];
            long written = 0;
            while (true)
            {
                int read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), downloadTimeout.Token);
                if (read <= 0) break;
                await output.WriteAsync(buffer.AsMemory(0, read), downloadTimeout.Token);
                written += read;
            }

            await output.FlushAsync(downloadTimeout.Token);

            // Der aktuelle Windows-Flasher ist deutlich groesser. Diese Untergrenze verhindert,
            // dass Fehlerseiten wie index.html oder eine abgebrochene Datei als Update behandelt werden.
            if (written < 64L * 1024)
            {
                throw new InvalidDataException("Die heruntergeladene Tool-Datei ist ungewöhnlich klein oder leer.");
            }
            // The length is compared only when the server sent a positive Content-Length; without
            // one, only the 64 KiB minimum applies.
            if (expectedLength.HasValue && expectedLength.Value > 0 && written != expectedLength.Value)
            {
                throw new IOException("Die Tool-Datei wurde nicht vollständig heruntergeladen.");
            }

            // For 3,145,728 bytes this logs "3,072 KB"; N0 formats with the current culture's
            // group separator.
            log?.Invoke($"Tool-Update heruntergeladen: {written / 1024:N0} KB.");
        }

        await using (var hashStream = File.OpenRead(tempPath))
        {
            // The hash is computed from the file on disk, after the write stream is closed, not
            // from the bytes in memory.
            string hash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(hashStream, downloadTimeout.Token));
            if (!hash.Equals(descriptor.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(tempPath); } catch { /* manuell entsorgbar */ }
                throw new InvalidDataException("SHA-256-Prüfung des Tool-Updates ist fehlgeschlagen.");
            }
            log?.Invoke("SHA-256 des Tool-Updates geprüft.");
        }

        // Overwrite replaces an earlier verified download of the same version and file name.
        File.Move(tempPath, finalPath, overwrite: true);
        return finalPath;
    }
    private static void VerifyDownloadedVersion(string exePath, string expectedVersion)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(exePath);
            string embedded = info.FileVersion ?? info.ProductVersion ?? string.Empty;
            if (TryParseVersion(embedded, out var actualVersion) && TryParseVersion(expectedVersion, out var expected) && actualVersion < expected)
            {
                throw new InvalidDataException($"Die heruntergeladene EXE meldet Version {embedded}; erwartet wurde mindestens {expectedVersion}.");
            }
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch
        {
            // AssemblyVersion bzw. die Authenticode-Pruefung ist der wesentliche Schutz; fehlende
            // Versioninformationen werden nicht wie ein Downgrade behandelt.
        }
    }

    private static string VerifyAuthenticodeSignature(string exePath)
    {
        var fileInfo = new WinTrustFileInfo(exePath);
        var trustData = new WinTrustData(fileInfo);
        try
        {
            Guid actionId = WinTrustActionGenericVerifyV2;
            // WinVerifyTrust returns 0 only when the file's signature verifies and chains to a
            // trusted root under the flags set in WinTrustData; any other value is reported in
            // hex.
            int status = WinVerifyTrust(IntPtr.Zero, ref actionId, ref trustData);
            if (status != 0)
            {
                throw new InvalidDataException($"Die heruntergeladene EXE besitzt keine gültige, von Windows vertrauenswürdige Authenticode-Signatur (0x{status:X8}).");
            }

            try
            {
                // Trust alone is not enough: the downloaded file's signing certificate subject
                // must equal the running program's, compared ordinally. An unsigned running
                // program makes CreateFromSignedFile throw, which ends as the comparison error
                // below.
                using var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(exePath));
                // Nur ein Update vom Herausgeber dieses laufenden Programms wird gestartet.
                using var own = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(Environment.ProcessPath ?? string.Empty));
                if (!cert.Subject.Equals(own.Subject, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("Die heruntergeladene EXE ist nicht vom Herausgeber dieses Programms signiert: " + cert.Subject + ".");
                }
                // Returns the certificate's simple name for the log, or the full subject when that
                // name is blank.
                return string.IsNullOrWhiteSpace(cert.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false))
                    ? cert.Subject
                    : cert.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false);
            }
            catch (InvalidDataException)
            {
                throw;
            }
            catch
            {
                throw new InvalidDataException("Der Herausgeber der heruntergeladenen EXE ließ sich nicht mit dem dieses Programms vergleichen.");
            }
        }
        finally
        {
            // trustData holds a copy of fileInfo's path pointer, so fileInfo is freed only after
            // the native call and after trustData.
            trustData.Dispose();
            fileInfo.Dispose();
        }
    }

    /// <summary>
    /// Sequential layout with a Unicode charset; the field order matches the native file-info
    /// structure passed to WinVerifyTrust.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo : IDisposable
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;

        public WinTrustFileInfo(string filePath)
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>();
            // The path is copied to unmanaged memory, which Dispose frees.
            pcwszFilePath = Marshal.StringToCoTaskMemUni(filePath);
            hFile = IntPtr.Zero;
            pgKnownSubject = IntPtr.Zero;
        }

        /// <summary>
        /// Clears the pointer after freeing it so that a second Dispose call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (pcwszFilePath != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(pcwszFilePath);
                pcwszFilePath = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Passed by reference to WinVerifyTrust; the field order and cbStruct must match the native
    /// trust-data structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData : IDisposable
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;

        public WinTrustData(WinTrustFileInfo fileInfo)
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustData>();
            pPolicyCallbackData = IntPtr.Zero;
            pSIPClientData = IntPtr.Zero;
            dwUIChoice = 2; // Keine UI im unbeaufsichtigten Update-Ablauf.
            fdwRevocationChecks = 1; // Zertifikatsperrlisten pruefen.
            dwUnionChoice = 1; // WINTRUST_FILE_INFO.
            // The native call expects a pointer to the file info, so the struct is copied into
            // unmanaged memory that this struct's Dispose frees.
            pFile = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
            // The copy shares pcwszFilePath with the caller's WinTrustFileInfo, so that string
            // must stay allocated until the call returns.
            Marshal.StructureToPtr(fileInfo, pFile, false);
            dwStateAction = 0;
            hWVTStateData = IntPtr.Zero;
            pwszURLReference = IntPtr.Zero;
            dwProvFlags = 0x00000040; // WTD_REVOCATION_CHECK_CHAIN
            dwUIContext = 0;
        }

        public void Dispose()
        {
            if (pFile != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(pFile);
                pFile = IntPtr.Zero;
            }
        }
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);

    private static readonly Guid WinTrustActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Returns false when either side doesn't parse, so a malformed remote version never counts as
    /// newer.
    /// </summary>
    private static bool IsNewer(string remote, string current)
    {
        return TryParseVersion(remote, out var r) && TryParseVersion(current, out var c) && r > c;
    }

    private static bool TryParseVersion(string? value, out Version version)
    {
        string normalized = (value ?? string.Empty).Trim();
        // Accepts a leading 'v' or 'V' and cuts everything from the first '-' or '+'. For example,
        // "v2.0.1-rc1+abc" becomes "2.0.1", which parses to Version(2,0,1).
        if (normalized.StartsWith('v') || normalized.StartsWith('V')) normalized = normalized[1..];
        var suffix = normalized.IndexOfAny(['-', '+']);
        if (suffix >= 0) normalized = normalized[..suffix];
        if (Version.TryParse(normalized, out var parsed)) { version = parsed; return true; }
        // On failure, out receives 0.0.0 so that callers always get a non-null value.
        version = new Version(0, 0, 0);
        return false;
    }
    /// <summary>
    /// Accepts only a bare file name of at most 120 characters ending in ".exe".
    /// </summary>
    private static bool IsSafeExeFile(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return false;
        if (fileName.Length > 120) return false;
        if (!fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return false;
        // Path.GetFileName strips any directory part, so a name such as "..\x.exe" no longer
        // equals itself and is rejected.
        if (!Path.GetFileName(fileName).Equals(fileName, StringComparison.Ordinal)) return false;
        // char.IsLetterOrDigit also accepts non-ASCII letters, so such names pass and are
        // percent-escaped in the download URL.
        return fileName.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_');
    }

    private static bool IsSha256(string value)
    {
        // Accepts either letter case, because Uri.IsHexDigit accepts both.
        return value.Length == 64 && value.All(Uri.IsHexDigit);
    }

    private static string SafePathSegment(string value)
    {
        return new string(value.Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_').ToArray());
    }

    /// <summary>
    /// Appends a "cb" parameter holding the current Unix time in milliseconds, using '&amp;' when
    /// the URL already has a query. Each request then has a distinct URL, in addition to the
    /// no-cache headers.
    /// </summary>
    private static string AddCacheBuster(string url)
    {
        string separator = url.Contains('?') ? "&" : "?";
        return url + separator + "cb=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Sha256 is null when the descriptor holds no hash; otherwise it is upper-case hex.
    /// </summary>
    private sealed record UpdateDescriptor(string Version, string FileName, string? Sha256);
    public void Dispose() => _http.Dispose();
}
