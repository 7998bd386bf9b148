using GalriNex.Domain.Entities;

namespace GalriNex.Application.Interfaces;

/// <summary>
/// Checks, activates and reports on the installed license, tied to a machine fingerprint.
/// </summary>
public interface ILicenseService
{
    LicenseValidationResult ValidateLicense();
    bool ActivateLicense(string licenseKey);
    string GetMachineFingerprint();
    string GetHardwareBreakdown();
    LicenseValidationResult GetCurrentLicenseStatus();
    /// <summary>Clears the saved license so a new key can be entered.</summary>
    void DeactivateLicense();
}
