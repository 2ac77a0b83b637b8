/*
 * Holds a device's license, activation and first-install flags, and derives three readiness checks
 * from them.
 */
namespace TORVATRA.UsbFlasher.Models;

public sealed class LicenseProvisioningStatus
{
    public string Serial { get; set; } = string.Empty;
    public bool Authorized { get; set; }
    public string LicenseState { get; set; } = string.Empty;
    public bool ActivationDone { get; set; }
    public string ActivationMode { get; set; } = string.Empty;
    public bool FirstInstallDone { get; set; }
    public bool FirstInstallRequested { get; set; }
    /// <summary>
    /// Authorized alone is enough; otherwise LicenseState must equal "valid", ignoring case.
    /// </summary>
    public bool LicenseValid => Authorized || LicenseState.Equals("valid", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// True only after activation in normal mode, when first install was requested but has not
    /// finished.
    /// </summary>
    public bool ReadyForFactoryDiagnostics => LicenseValid
                            && ActivationDone
                            && ActivationMode.Equals("normal", StringComparison.OrdinalIgnoreCase)
                            && FirstInstallRequested
                            && !FirstInstallDone;
    public bool Complete => LicenseValid && ActivationDone && FirstInstallDone;
}
