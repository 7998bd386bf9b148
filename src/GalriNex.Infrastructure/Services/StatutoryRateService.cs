/*
 * Reads and maintains dated statutory payroll data: general settings, NSSF rates, SHIF rates, tax
 * tables with their bands, and custom rates. Each kind has a lookup that picks active rows whose
 * validity window covers a date, a list of all active rows, a save that inserts when Id is zero
 * and stamps UpdatedAt otherwise, and a delete by Id. Date lookups wrap database errors in
 * InvalidOperationException, while the list methods swallow them and return an empty sequence.
 * Saves and deletes call SaveChangesAsync themselves.
 */
using Microsoft.EntityFrameworkCore;
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Infrastructure.Data;

namespace GalriNex.Infrastructure.Services;

public class StatutoryRateService : IStatutoryRateService
{
    private readonly PayrollDbContext _context;

    public StatutoryRateService(PayrollDbContext context)
    {
        _context = context;
    }

    public async Task<StatutorySettings?> GetEffectiveSettingsAsync(DateTime date)
    {
        // Both ends of the window are inclusive and a null EffectiveTo means open-ended. When
        // several active versions cover the date, sorting by EffectiveFrom descending returns the
        // one that started last. For example, if an open-ended version and a later-starting one
        // both cover the date, the later one wins. No match returns null.
        try
        {
            // Get the latest version of settings effective as of the given date
            return await _context.StatutorySettings
                .Where(s => s.IsActive && s.EffectiveFrom <= date && (s.EffectiveTo == null || s.EffectiveTo >= date))
                .OrderByDescending(s => s.EffectiveFrom)
                .FirstOrDefaultAsync();
        }
        catch (Exception ex)
        {
            // The wrapper keeps the database error as InnerException, so a failed read surfaces as
            // an exception rather than as a null that means no settings exist.
            throw new InvalidOperationException("The effective statutory settings could not be read.", ex);
        }
    }

    public async Task<IEnumerable<StatutorySettings>> GetAllSettingsAsync()
    {
        try
        {
            return await _context.StatutorySettings
                .Where(s => s.IsActive)
                .OrderByDescending(s => s.EffectiveFrom)
                .ToListAsync();
        }
        catch
        {
            // Any failure, such as a connection error, yields an empty list, so callers cannot
            // tell a read error from having no active settings.
            return Enumerable.Empty<StatutorySettings>();
        }
    }

    public async Task SaveSettingsAsync(StatutorySettings settings)
    {
        // An Id of zero marks a new entity, which is added with CreatedBy set. Any other Id is not
        // attached here, so changes are written only for an instance this context already tracks,
        // such as one it loaded.
        if (settings.Id == 0)
        {
            settings.CreatedBy = "System";
            _context.StatutorySettings.Add(settings);
        }
        else
        {
            settings.UpdatedAt = DateTime.Now;
        }
        await _context.SaveChangesAsync();
    }

    public async Task DeleteSettingsAsync(int id)
    {
        // An unknown Id is ignored without error, and SaveChangesAsync runs only when a row was
        // found.
        var settings = await _context.StatutorySettings.FindAsync(id);
        if (settings != null)
        {
            _context.StatutorySettings.Remove(settings);
            await _context.SaveChangesAsync();
        }
    }

    // NSSF
    public async Task<NSSFRate?> GetEffectiveNSSFRateAsync(DateTime date)
    {
        try
        {
            // Uses the same inclusive, open-ended window and latest-start choice as the settings
            // lookup.
            return await _context.NSSFRates
                .Where(r => r.IsActive && r.EffectiveFrom <= date && (r.EffectiveTo == null || r.EffectiveTo >= date))
                .OrderByDescending(r => r.EffectiveFrom)
                .FirstOrDefaultAsync();
        }
        catch (Exception ex) { throw new InvalidOperationException("The effective NSSF rate could not be read.", ex); }
    }

    public async Task<IEnumerable<NSSFRate>> GetAllNSSFRatesAsync()
    {
        try
        {
            return await _context.NSSFRates
                .Where(r => r.IsActive)
                .OrderByDescending(r => r.EffectiveFrom)
                .ToListAsync();
        }
        catch { return Enumerable.Empty<NSSFRate>(); }
    }

    public async Task SaveNSSFRateAsync(NSSFRate rate)
    {
        if (rate.Id == 0)
        {
            rate.CreatedBy = "System";
            _context.NSSFRates.Add(rate);
        }
        else
        {
            rate.UpdatedAt = DateTime.Now;
        }
        await _context.SaveChangesAsync();
    }

    public async Task DeleteNSSFRateAsync(int id)
    {
        var rate = await _context.NSSFRates.FindAsync(id);
        if (rate != null)
        {
            _context.NSSFRates.Remove(rate);
            await _context.SaveChangesAsync();
        }
    }

    // SHIF
    public async Task<SHIFRate?> GetEffectiveSHIFRateAsync(DateTime date)
    {
        try
        {
            return await _context.SHIFRates
                .Where(r => r.IsActive && r.EffectiveFrom <= date && (r.EffectiveTo == null || r.EffectiveTo >= date))
                .OrderByDescending(r => r.EffectiveFrom)
                .FirstOrDefaultAsync();
        }
        catch (Exception ex) { throw new InvalidOperationException("The effective SHIF rate could not be read.", ex); }
    }

    public async Task<IEnumerable<SHIFRate>> GetAllSHIFRatesAsync()
    {
        try
        {
            return await _context.SHIFRates
                .Where(r => r.IsActive)
                .OrderByDescending(r => r.EffectiveFrom)
                .ToListAsync();
        }
        catch { return Enumerable.Empty<SHIFRate>(); }
    }

    public async Task SaveSHIFRateAsync(SHIFRate rate)
    {
        if (rate.Id == 0)
        {
            rate.CreatedBy = "System";
            _context.SHIFRates.Add(rate);
        }
        else
        {
            rate.UpdatedAt = DateTime.Now;
        }
        await _context.SaveChangesAsync();
    }

    public async Task DeleteSHIFRateAsync(int id)
    {
        var rate = await _context.SHIFRates.FindAsync(id);
        if (rate != null)
        {
            _context.SHIFRates.Remove(rate);
            await _context.SaveChangesAsync();
        }
    }

    // Tax Tables
    public async Task<TaxTable?> GetEffectiveTaxTableAsync(DateTime date)
    {
        try
        {
            // Include loads the table's TaxBands in the same query, so the effective table comes
            // back with its bands filled in.
            return await _context.TaxTables
                .Include(t => t.TaxBands)
                .Where(t => t.IsActive && t.EffectiveFrom <= date && (t.EffectiveTo == null || t.EffectiveTo >= date))
                .OrderByDescending(t => t.EffectiveFrom)
                .FirstOrDefaultAsync();
        }
        catch (Exception ex) { throw new InvalidOperationException("The effective tax table could not be read.", ex); }
    }

    public async Task<IEnumerable<TaxTable>> GetAllTaxTablesAsync()
    {
        try
        {
            return await _context.TaxTables
                .Include(t => t.TaxBands)
                .Where(t => t.IsActive)
                .OrderByDescending(t => t.EffectiveFrom)
                .ToListAsync();
        }
        catch { return Enumerable.Empty<TaxTable>(); }
    }

    public async Task SaveTaxTableAsync(TaxTable taxTable)
    {
        if (taxTable.Id == 0)
        {
            taxTable.CreatedBy = "System";
            _context.TaxTables.Add(taxTable);
        }
        else
        {
            taxTable.UpdatedAt = DateTime.Now;
            // Handle tax bands update
            var existingBands = await _context.TaxBands.Where(b => b.TaxTableId == taxTable.Id).ToListAsync();
            // Stored bands whose Id is missing from the incoming list are deleted. For example,
            // stored Ids 1, 2 and 3 with incoming Ids 1 and 3 plus one band with Id 0 removes band
            // 2 and adds the new band. Bands 1 and 3 are neither attached nor copied, so their
            // edits persist only if the context already tracks those instances.
            var bandsToRemove = existingBands.Where(e => !taxTable.TaxBands.Any(b => b.Id == e.Id)).ToList();
            _context.TaxBands.RemoveRange(bandsToRemove);
            
            // Only bands with Id zero are inserted, and each is linked to this table through
            // TaxTableId.
            foreach (var band in taxTable.TaxBands)
            {
                if (band.Id == 0)
                {
                    band.TaxTableId = taxTable.Id;
                    band.CreatedBy = "System";
                    _context.TaxBands.Add(band);
                }
            }
        }
        // A single SaveChanges call writes the table stamp, band removals and band inserts
        // together.
        await _context.SaveChangesAsync();
    }

    public async Task DeleteTaxTableAsync(int id)
    {
        // Bands are loaded with Include and removed before the table itself, so clearing the child
        // rows does not depend on a database cascade rule.
        var taxTable = await _context.TaxTables.Include(t => t.TaxBands).FirstOrDefaultAsync(t => t.Id == id);
        if (taxTable != null)
        {
            _context.TaxBands.RemoveRange(taxTable.TaxBands);
            _context.TaxTables.Remove(taxTable);
            await _context.SaveChangesAsync();
        }
    }

    // Custom Rates
    public async Task<IEnumerable<CustomStatutoryRate>> GetEffectiveCustomRatesAsync(DateTime date)
    {
        try
        {
            // Unlike the other lookups, this returns every matching active rate ordered by Name,
            // because several custom rates can apply on one date. An empty list means none apply.
            return await _context.CustomStatutoryRates
                .Where(r => r.IsActive && r.EffectiveFrom <= date && (r.EffectiveTo == null || r.EffectiveTo >= date))
                .OrderBy(r => r.Name)
                .ToListAsync();
        }
        catch (Exception ex) { throw new InvalidOperationException("The effective custom rates could not be read.", ex); }
    }

    public async Task<IEnumerable<CustomStatutoryRate>> GetAllCustomRatesAsync()
    {
        try
        {
            // Sorting by Name and then by newest EffectiveFrom keeps the versions of one named
            // rate together, with the latest on top.
            return await _context.CustomStatutoryRates
                .Where(r => r.IsActive)
                .OrderBy(r => r.Name)
                .ThenByDescending(r => r.EffectiveFrom)
                .ToListAsync();
        }
        catch { return Enumerable.Empty<CustomStatutoryRate>(); }
    }

    public async Task SaveCustomRateAsync(CustomStatutoryRate rate)
    {
        if (rate.Id == 0)
        {
            rate.CreatedBy = "System";
            _context.CustomStatutoryRates.Add(rate);
        }
        else
        {
            rate.UpdatedAt = DateTime.Now;
        }
        await _context.SaveChangesAsync();
    }

    public async Task DeleteCustomRateAsync(int id)
    {
        // Deletion here is soft: the row stays, but setting IsActive to false hides it from both
        // custom-rate queries, which filter on IsActive.
        var rate = await _context.CustomStatutoryRates.FindAsync(id);
        if (rate != null)
        {
            rate.IsActive = false;
            rate.UpdatedAt = DateTime.Now;
            await _context.SaveChangesAsync();
        }
    }
}
