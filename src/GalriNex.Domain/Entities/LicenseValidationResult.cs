/*
 * What a license check reports: valid or not, trial or full, the holder, employee limit, expiry,
 * trial days left and a message.
 */
using GalriNex.Domain.Enums;

namespace GalriNex.Domain.Entities;

/// <summary>
/// The outcome of a license check.
/// </summary>
public class LicenseValidationResult
{
    public bool IsValid { get; set; }
    public bool IsTrial { get; set; }
    public LicenseType Type { get; set; }
    public string? LicensedTo { get; set; }
    public int MaxEmployees { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public int TrialDaysRemaining { get; set; }
    public string Message { get; set; } = string.Empty;
}
