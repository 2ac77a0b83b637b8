using System.Diagnostics;
using System.Xml.Linq;
using TORVATRA.UsbFlasher.Models;

namespace TORVATRA.UsbFlasher.Services;

/// <summary>
/// Liest WLAN-Zugangsdaten über Windows' eigenes "netsh wlan". Die Profile werden als XML
/// exportiert, das in jeder Windows-Sprache gleich aufgebaut ist.
/// </summary>
public sealed class WindowsWifiService
{
    /// <summary>Das verbundene WLAN: SSID und ob es offen ist (ohne Schlüssel).</summary>
    public Task<WifiCredentials> GetCurrentNetworkInfoAsync()
        => Task.Run(() => ReadProfiles(CurrentProfileName(), withKey: false).Single());

    public Task<WifiCredentials> GetCurrentCredentialsAsync()
        => Task.Run(() => ReadProfiles(CurrentProfileName(), withKey: true).Single());

    public Task<List<WifiProfileOption>> GetSavedProfilesAsync()
        => Task.Run(() => ReadProfiles(null, withKey: false)
            .Select(p => new WifiProfileOption { Ssid = p.Ssid, ProfileName = p.ProfileName })
            .OrderBy(p => p.Ssid, StringComparer.OrdinalIgnoreCase)
            .ToList());

    public Task<WifiCredentials> GetProfileCredentialsAsync(WifiProfileOption profile)
        => Task.Run(() => ReadProfiles(profile.ProfileName, withKey: true).Single());

    private static string CurrentProfileName()
    {
        string? ssid = null, profile = null;
        foreach (var line in RunNetsh("wlan show interfaces").Split('\n'))
        {
            var separator = line.IndexOf(':');
            if (separator < 0) continue;
            var key = line[..separator].Trim();
            var value = line[(separator + 1)..].Trim();
            if (key.Equals("SSID", StringComparison.OrdinalIgnoreCase)) ssid ??= value;
            else if (key.StartsWith("Profil", StringComparison.OrdinalIgnoreCase)) profile ??= value;
        }

        if (string.IsNullOrWhiteSpace(ssid))
        {
            throw new InvalidOperationException("Windows ist derzeit mit keinem WLAN verbunden.");
        }

        return string.IsNullOrWhiteSpace(profile) ? ssid : profile;
    }

    private static List<WifiCredentials> ReadProfiles(string? profileName, bool withKey)
    {
        var folder = Directory.CreateTempSubdirectory("torvatra-wlan-").FullName;
        try
        {
            var name = profileName is null ? string.Empty : $" name=\"{profileName}\"";
            RunNetsh($"wlan export profile{name} key=clear folder=\"{folder}\"");
            var profiles = Directory.GetFiles(folder, "*.xml")
                .Select(file => ToCredentials(XDocument.Load(file), withKey))
                .ToList();
            if (profileName is not null && profiles.Count != 1)
            {
                throw new IOException($"Das Windows-WLAN-Profil '{profileName}' konnte nicht gelesen werden.");
            }

            return profiles;
        }
        finally
        {
            try { Directory.Delete(folder, true); } catch { /* Temp-Ordner wird von Windows bereinigt */ }
        }
    }

    private static WifiCredentials ToCredentials(XDocument profile, bool withKey)
    {
        string? Value(string localName) => profile.Descendants().FirstOrDefault(e => e.Name.LocalName == localName)?.Value.Trim();

        var profileName = profile.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "name")?.Value.Trim() ?? string.Empty;
        var ssid = profile.Descendants().FirstOrDefault(e => e.Name.LocalName == "SSIDConfig")?
            .Descendants().FirstOrDefault(e => e.Name.LocalName == "name")?.Value.Trim() ?? profileName;
        var isOpen = "open".Equals(Value("authentication"), StringComparison.OrdinalIgnoreCase)
            && "none".Equals(Value("encryption"), StringComparison.OrdinalIgnoreCase);
        var key = Value("keyMaterial");
        if (withKey && !isOpen)
        {
            if ("true".Equals(Value("protected"), StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException($"Windows gibt den WLAN-Schlüssel für '{ssid}' ohne erhöhte Rechte nicht frei.");
            }

            if (string.IsNullOrEmpty(key))
            {
                throw new InvalidOperationException($"Für das WLAN '{ssid}' ist in Windows kein WLAN-Schlüssel gespeichert.");
            }
        }

        return new WifiCredentials
        {
            Ssid = ssid,
            Password = withKey && !isOpen ? key! : string.Empty,
            IsOpenNetwork = isOpen,
            ProfileName = profileName
        };
    }

    private static string RunNetsh(string arguments)
    {
        Process process;
        try
        {
            process = Process.Start(new ProcessStartInfo("netsh", arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            }) ?? throw new InvalidOperationException("netsh konnte nicht gestartet werden.");
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            throw new InvalidOperationException("Windows-WLAN-Abfrage (netsh) ist nicht verfügbar: " + ex.Message, ex);
        }

        using (process)
        {
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException("Windows-WLAN-Abfrage (netsh) fehlgeschlagen: " + output.Trim());
            }

            return output;
        }
    }
}
