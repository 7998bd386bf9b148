/*
 * Holder, license type, a machine fingerprint, employee limit, issue date and optional expiry sit
 * beside the key text and its signature. The context has no set for this class.
 */
using GalriNex.Domain.Enums;

namespace GalriNex.Domain.Entities;

/// <summary>
/// The signed contents of a license key.
/// </summary>
public class LicenseInfo
{
    public string LicenseKey { get; set; } = string.Empty;
    public string LicensedTo { get; set; } = string.Empty;
    public LicenseType Type { get; set; }
    public string MachineFingerprint { get; set; } = string.Empty;
    public int MaxEmployees { get; set; }
    public DateTime IssuedDate { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public string Signature { get; set; } = string.Empty;
}
