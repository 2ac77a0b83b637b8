/*
 * Describes a tool update; auto-install requires a non-blank SHA-256 value.
 */
namespace TORVATRA.UsbFlasher.Services;

public sealed record ToolUpdateInfo(
    string Version,
    string FileName,
    string Sha256,
    string DownloadUrl)
{
    public bool CanAutoInstall => !string.IsNullOrWhiteSpace(Sha256);
}
