namespace TORVATRA.UsbFlasher.Services;

public static class AppVersionInfo
{
    public static string UserAgent => "TORVATRA-UsbFlasher/" + ToolUpdateService.CurrentVersion;
}
