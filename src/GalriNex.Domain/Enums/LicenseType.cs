namespace GalriNex.Domain.Enums;

/// <summary>
/// License types for subscription tiers
/// </summary>
public enum LicenseType
{
    /// <summary>
    /// Trial is zero, so an unset licence field defaults to Trial; keep existing values unchanged.
    /// </summary>
    Trial = 0,
    Standard = 1,
    Professional = 2,
    Enterprise = 3
}
