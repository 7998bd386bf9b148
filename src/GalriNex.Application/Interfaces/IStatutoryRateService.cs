using GalriNex.Domain.Entities;

namespace GalriNex.Application.Interfaces;

/// <summary>
/// Service for managing statutory rates, allowing configurable tax tables,
/// NSSF rates, and SHIF contribution rates with effective dates.
/// </summary>
public interface IStatutoryRateService
{
    /// <summary>Gets the currently effective statutory settings for a given date.</summary>
    Task<StatutorySettings?> GetEffectiveSettingsAsync(DateTime date);

    /// <summary>Gets all statutory settings records.</summary>
    Task<IEnumerable<StatutorySettings>> GetAllSettingsAsync();

    /// <summary>Saves or updates statutory settings.</summary>
    Task SaveSettingsAsync(StatutorySettings settings);

    /// <summary>Deletes a specific statutory settings record.</summary>
    Task DeleteSettingsAsync(int id);

    // --- NSSF Rates ---

    /// <summary>Gets the effective NSSF rate for a given date.</summary>
    Task<NSSFRate?> GetEffectiveNSSFRateAsync(DateTime date);

    /// <summary>Gets all NSSF rate records.</summary>
    Task<IEnumerable<NSSFRate>> GetAllNSSFRatesAsync();

    /// <summary>Saves or updates an NSSF rate.</summary>
    Task SaveNSSFRateAsync(NSSFRate rate);

    /// <summary>Deletes a NSSF rate record.</summary>
    Task DeleteNSSFRateAsync(int id);

    // --- SHIF Rates ---

    /// <summary>Gets the effective SHIF rate for a given date.</summary>
    Task<SHIFRate?> GetEffectiveSHIFRateAsync(DateTime date);

    /// <summary>Gets all SHIF rate records.</summary>
    Task<IEnumerable<SHIFRate>> GetAllSHIFRatesAsync();

    /// <summary>Saves or updates a SHIF rate.</summary>
    Task SaveSHIFRateAsync(SHIFRate rate);

    /// <summary>Deletes a SHIF rate record.</summary>
    Task DeleteSHIFRateAsync(int id);

    // --- Tax Tables ---

    /// <summary>Gets the effective tax table for a given date.</summary>
    Task<TaxTable?> GetEffectiveTaxTableAsync(DateTime date);

    /// <summary>Gets all tax tables.</summary>
    Task<IEnumerable<TaxTable>> GetAllTaxTablesAsync();

    /// <summary>Saves or updates a tax table.</summary>
    Task SaveTaxTableAsync(TaxTable taxTable);

    /// <summary>Deletes a tax table.</summary>
    Task DeleteTaxTableAsync(int id);

    // --- Custom Statutory Rates ---

    /// <summary>Gets all custom statutory rates effective on the specified date.</summary>
    Task<IEnumerable<CustomStatutoryRate>> GetEffectiveCustomRatesAsync(DateTime date);

    /// <summary>Gets all custom statutory rates ever configured.</summary>
    Task<IEnumerable<CustomStatutoryRate>> GetAllCustomRatesAsync();

    /// <summary>Saves or updates a custom statutory rate.</summary>
    Task SaveCustomRateAsync(CustomStatutoryRate rate);

    /// <summary>Deletes a custom statutory rate by its ID.</summary>
    Task DeleteCustomRateAsync(int id);
}
