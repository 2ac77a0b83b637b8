/*
 * Holds a server package's version, its source and per-file availability.
 */
namespace TORVATRA.UsbFlasher.Models;

public sealed class ServerPackageCheck
{
    public string Version { get; init; } = string.Empty;
    public string VersionSource { get; init; } = string.Empty;
    public List<ServerFileCheck> Files { get; set; } = [];
    public FirmwareRelease Release { get; init; } = new();
    /// <summary>
    /// Ready needs exactly three files, each available, so an empty list is not ready.
    /// </summary>
    public bool Ready => Files.Count == 3 && Files.All(f => f.Available);
    public string MissingFiles => string.Join(", ", Files.Where(f => !f.Available).Select(f => f.Name));
}
