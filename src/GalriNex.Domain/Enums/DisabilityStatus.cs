namespace GalriNex.Domain.Enums;

/// <summary>
/// Disability status for Kenyan payroll deductions.
/// Affects NSSF benefit payments and NITA training levy exemptions.
/// </summary>
public enum DisabilityStatus
{
    /// <summary>
    /// Not disabled - full deductions apply.
    /// </summary>
    None = 0,
    
    /// <summary>
    /// Has disability (NSSF: 50% benefit if permanent).
    /// </summary>
    HasDisability = 1,
    
    /// <summary>
    /// Has a valid NITA exemption certificate (100% NITA training levy exempt).
    /// NSSF deductions unchanged - this exemption is NITA-specific only.
    /// </summary>
    HasExemptionCertificate = 2
}
