/*
 * Checks that dated statutory versions resolve by date: a later start outranks an earlier one, an
 * end date is inclusive, and deleting a later version lets the earlier one govern again. Tax
 * tables carry child bands that are replaced as a set on save and removed together with the table.
 * Custom rates are soft deleted and bound by a unique code. The last test drops the rate tables to
 * show that a failed read surfaces as InvalidOperationException and blocks payroll, instead of
 * looking like an absent rate.
 */
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace GalriNex.Tests;

/// <summary>
/// The statutory rate jobs of SetupViewModel: each version is added, reloaded (Load clears the
/// shared context's tracker and reads every version back), edited, saved, looked up by date and
/// deleted through StatutoryRateService, as the view model calls it.
/// </summary>
public class StatutoryRateTests
{
    /// <summary>
    /// A fixed switch-over day after the seeded start dates, used as the start of the new versions
    /// throughout.
    /// </summary>
    private static readonly DateTime Jul1 = new(2025, 7, 1);

    /// <summary>Load: a fresh read of all versions; the one with the given Id is the selection.</summary>
    private static async Task<T> ReloadAsync<T>(SeededDb db, Func<IStatutoryRateService, Task<IEnumerable<T>>> all, int id)
        where T : BaseEntity
    {
        // Clearing first makes the query read the database instead of handing back tracked
        // instances with unsaved edits; Single fails the test if the Id is absent.
        db.Db.ChangeTracker.Clear();
        return (await all(db.Get<IStatutoryRateService>())).Single(x => x.Id == id);
    }

    [Fact]
    public async Task Seeded_2025_rates_are_in_force_from_their_dates()
    {
        using var db = await SeededDb.CreateAsync();
        var svc = db.Get<IStatutoryRateService>();
        // A mid-2025 day, after every seeded start date.
        var day = new DateTime(2025, 6, 15);

        var s = (await svc.GetEffectiveSettingsAsync(day))!;
        // Seeded 2025 settings: 2,400 personal relief, 15 % insurance relief capped at 5,000, and
        // a 1.5 % housing levy on each side.
        Assert.Equal((2025, 2400m, 15m, 5000m, 150000m, 1.5m, 1.5m, 20000m, 25000m),
            (s.Year, s.PersonalRelief, s.InsuranceReliefRate, s.InsuranceReliefMax, s.DisabilityExemptionLimit,
             s.HousingLevyRate, s.HousingLevyEmployerRate, s.MaxPensionContribution, s.MortgageInterestLimit));
        var n = (await svc.GetEffectiveNSSFRateAsync(day))!;
        // NSSF tiers end at 8,000 and 108,000, at 6 % for employee and employer on both tiers.
        Assert.Equal((8000m, 108000m, 6m, 6m, 6m, 6m),
            (n.TierILimit, n.TierIILimit, n.EmployeeRateTierI, n.EmployeeRateTierII, n.EmployerRateTierI, n.EmployerRateTierII));
        // SHIF's seeded version starts earlier, so it is checked on its own first day.
        var shif = (await svc.GetEffectiveSHIFRateAsync(new DateTime(2024, 10, 1)))!;
        Assert.Equal((2.75m, 2.75m), (shif.EmployeeRate, shif.EmployerRate));
        var t = (await svc.GetEffectiveTaxTableAsync(day))!;
        Assert.Equal("2025/2026 PAYE Tax Bands (Monthly - Resident)", t.Description);
        // Five bands, and only the top one has no upper limit.
        Assert.Equal(new (decimal, decimal?, decimal)[]
            { (0, 24000, 10), (24001, 32333, 25), (32334, 500000, 30), (500001, 800000, 32.5m), (800001, null, 35) },
            t.TaxBands.OrderBy(b => b.LowerLimit).Select(b => (b.LowerLimit, b.UpperLimit, b.Rate)));
        Assert.Empty(await svc.GetEffectiveCustomRatesAsync(day));

        // Nothing is in force before the seeded dates.
        Assert.Null(await svc.GetEffectiveSettingsAsync(new DateTime(2024, 12, 31)));
        Assert.Null(await svc.GetEffectiveNSSFRateAsync(new DateTime(2024, 12, 31)));
        // SHIF is checked on the day before its own start.
        Assert.Null(await svc.GetEffectiveSHIFRateAsync(new DateTime(2024, 9, 30)));
        Assert.Null(await svc.GetEffectiveTaxTableAsync(new DateTime(2024, 12, 31)));
    }

    [Fact]
    public async Task Settings_NSSF_and_SHIF_versions_are_added_saved_found_by_date_and_deleted()
    {
        using var db = await SeededDb.CreateAsync();
        var svc = db.Get<IStatutoryRateService>();

        // AddNew…: a copy of the form's values from today; then the form edits it and Save All Rates writes it.
        var s = new StatutorySettings { Year = 2025, PersonalRelief = 2400, HousingLevyRate = 1.5m, EffectiveFrom = DateTime.Today, CreatedBy = "System" };
        var n = new NSSFRate { TierILimit = 8000, TierIILimit = 108000, EmployeeRateTierI = 6, EmployerRateTierI = 6, EffectiveFrom = DateTime.Today, CreatedBy = "System" };
        var h = new SHIFRate { EmployeeRate = 2.75m, EmployerRate = 2.75m, EffectiveFrom = DateTime.Today, CreatedBy = "System" };
        await svc.SaveSettingsAsync(s);
        await svc.SaveNSSFRateAsync(n);
        await svc.SaveSHIFRateAsync(h);

        // Cleared so the edits below go through freshly read entities, as after a reload in the
        // form.
        db.Db.ChangeTracker.Clear();
        var s2 = (await svc.GetAllSettingsAsync()).Single(x => x.Id == s.Id);
        var n2 = (await svc.GetAllNSSFRatesAsync()).Single(x => x.Id == n.Id);
        var h2 = (await svc.GetAllSHIFRatesAsync()).Single(x => x.Id == h.Id);
        // Moving the start to 1 July splits the year: the seeded version covers up to 30 June and
        // the edited one applies from 1 July.
        s2.PersonalRelief = 2500; s2.EffectiveFrom = Jul1;
        n2.TierILimit = 9000; n2.EffectiveFrom = Jul1;
        h2.EmployeeRate = 3m; h2.EffectiveFrom = Jul1;
        await svc.SaveSettingsAsync(s2);
        await svc.SaveNSSFRateAsync(n2);
        await svc.SaveSHIFRateAsync(h2);
        // Cleared again so the lookups read the saved rows, not the edited instances.
        db.Db.ChangeTracker.Clear();

        Assert.Equal(2400m, (await svc.GetEffectiveSettingsAsync(Jul1.AddDays(-1)))!.PersonalRelief);
        Assert.Equal(2500m, (await svc.GetEffectiveSettingsAsync(Jul1))!.PersonalRelief);
        Assert.Equal(8000m, (await svc.GetEffectiveNSSFRateAsync(Jul1.AddDays(-1)))!.TierILimit);
        Assert.Equal(9000m, (await svc.GetEffectiveNSSFRateAsync(Jul1))!.TierILimit);
        Assert.Equal(2.75m, (await svc.GetEffectiveSHIFRateAsync(Jul1.AddDays(-1)))!.EmployeeRate);
        Assert.Equal(3m, (await svc.GetEffectiveSHIFRateAsync(Jul1))!.EmployeeRate);

        // Reloading kept the same rows, so the original Ids still delete them, and afterwards the
        // seeded versions govern 1 July again.
        await svc.DeleteSettingsAsync(s.Id);
        await svc.DeleteNSSFRateAsync(n.Id);
        await svc.DeleteSHIFRateAsync(h.Id);
        Assert.Equal(2400m, (await svc.GetEffectiveSettingsAsync(Jul1))!.PersonalRelief);
        Assert.Equal(8000m, (await svc.GetEffectiveNSSFRateAsync(Jul1))!.TierILimit);
        Assert.Equal(2.75m, (await svc.GetEffectiveSHIFRateAsync(Jul1))!.EmployeeRate);
        // Only the seeded settings version is still listed.
        Assert.Single(await svc.GetAllSettingsAsync());
    }

    [Fact]
    public async Task A_version_with_an_end_covers_its_last_day_and_outranks_an_earlier_open_one()
    {
        using var db = await SeededDb.CreateAsync();
        var svc = db.Get<IStatutoryRateService>();
        // A bounded version from 1 July to 30 September 2025, laid over the seeded open-ended SHIF
        // rate.
        await svc.SaveSHIFRateAsync(new SHIFRate { EmployeeRate = 3m, EffectiveFrom = Jul1, EffectiveTo = new DateTime(2025, 9, 30) });

        Assert.Equal(2.75m, (await svc.GetEffectiveSHIFRateAsync(Jul1.AddDays(-1)))!.EmployeeRate);
        Assert.Equal(3m, (await svc.GetEffectiveSHIFRateAsync(Jul1))!.EmployeeRate);
        // The end day itself is covered.
        Assert.Equal(3m, (await svc.GetEffectiveSHIFRateAsync(new DateTime(2025, 9, 30)))!.EmployeeRate);
        // One day past the end falls back to the earlier open version.
        Assert.Equal(2.75m, (await svc.GetEffectiveSHIFRateAsync(new DateTime(2025, 10, 1)))!.EmployeeRate);
    }

    [Fact]
    public async Task Tax_table_bands_are_replaced_from_the_rows_and_a_new_table_takes_over_from_its_date()
    {
        using var db = await SeededDb.CreateAsync();
        var svc = db.Get<IStatutoryRateService>();
        // Kept to show that the seeded table still answers before 1 July.
        var seeded = (await svc.GetEffectiveTaxTableAsync(Jul1))!;

        // AddNewTaxTable's starter table, then the rows edited: the 25% band changed, a third band added.
        var table = new TaxTable
        {
            Year = 2025, Description = "new", EffectiveFrom = DateTime.Today, CreatedBy = "System",
            TaxBands = new List<TaxBand> { new() { LowerLimit = 0, UpperLimit = 24000, Rate = 10, CreatedBy = "System" },
                                           new() { LowerLimit = 24001, Rate = 25, CreatedBy = "System" } }
        };
        await svc.SaveTaxTableAsync(table);
        var t = await ReloadAsync(db, x => x.GetAllTaxTablesAsync(), table.Id);
        var rows = t.TaxBands.OrderBy(b => b.LowerLimit).Select(b => (b.Id, b.LowerLimit, b.UpperLimit, b.Rate)).ToList();
        // The second row is closed at 40,000 and cut to 20 %, and it keeps its band Id so the save
        // updates that band.
        rows[1] = (rows[1].Id, 24001, 40000, 20);
        // A row with Id 0 has no band yet, so saving must insert one.
        rows.Add((0, 40001, null, 30));
        // SaveStatutoryRates: the bands are rebuilt from the rows, keeping each row's Id.
        t.EffectiveFrom = Jul1;
        // The collection is emptied and refilled with new objects, so the service must match bands
        // by Id rather than by reference.
        t.TaxBands.Clear();
        foreach (var r in rows)
            t.TaxBands.Add(new TaxBand { Id = r.Id, TaxTableId = t.Id, LowerLimit = r.LowerLimit, UpperLimit = r.UpperLimit, Rate = r.Rate, CreatedBy = "System" });
        await svc.SaveTaxTableAsync(t);
        db.Db.ChangeTracker.Clear();

        // From 1 July the new table wins with its three bands, while the day before still finds
        // the seeded table.
        var found = (await svc.GetEffectiveTaxTableAsync(Jul1))!;
        Assert.Equal(table.Id, found.Id);
        Assert.Equal(new (decimal, decimal?, decimal)[] { (0, 24000, 10), (24001, 40000, 20), (40001, null, 30) },
            found.TaxBands.OrderBy(b => b.LowerLimit).Select(b => (b.LowerLimit, b.UpperLimit, b.Rate)));
        Assert.Equal(seeded.Id, (await svc.GetEffectiveTaxTableAsync(Jul1.AddDays(-1)))!.Id);

        // Removing a row deletes its band; deleting the table deletes the rest.
        t = await ReloadAsync(db, x => x.GetAllTaxTablesAsync(), table.Id);
        // Only the two lowest bands are kept; the 40,001 band is left out and must be deleted on
        // save.
        var keep = t.TaxBands.OrderBy(b => b.LowerLimit).Take(2).Select(b => new TaxBand { Id = b.Id, TaxTableId = t.Id, LowerLimit = b.LowerLimit, UpperLimit = b.UpperLimit, Rate = b.Rate }).ToList();
        t.TaxBands.Clear();
        foreach (var b in keep) t.TaxBands.Add(b);
        await svc.SaveTaxTableAsync(t);
        Assert.Equal(2, await db.Db.TaxBands.CountAsync(b => b.TaxTableId == table.Id));

        // Deleting the table removes its remaining bands, leaving only the seeded table's five.
        await svc.DeleteTaxTableAsync(table.Id);
        Assert.Equal(0, await db.Db.TaxBands.CountAsync(b => b.TaxTableId == table.Id));
        Assert.Equal(seeded.Id, (await svc.GetEffectiveTaxTableAsync(Jul1))!.Id);
        Assert.Equal(5, await db.Db.TaxBands.CountAsync());
    }

    [Fact]
    public async Task Custom_rate_is_added_saved_found_by_date_and_soft_deleted()
    {
        using var db = await SeededDb.CreateAsync();
        var svc = db.Get<IStatutoryRateService>();
        // The rate starts with generic values dated today, as a newly added rate does, and is
        // edited below.
        var rate = new CustomStatutoryRate { Name = "New Statutory Rate", Code = "NEW", CalculationType = CustomRateCalculationType.Both, EffectiveFrom = DateTime.Today, CreatedBy = "System" };
        await svc.SaveCustomRateAsync(rate);

        var r = await ReloadAsync(db, x => x.GetAllCustomRatesAsync(), rate.Id);
        // The edit changes the name, code and type and moves the start to 1 July, so nothing
        // applies on the day before.
        r.Name = "NITA Levy"; r.Code = "NITA"; r.CalculationType = CustomRateCalculationType.FlatAmount;
        r.EmployerRate = 50; r.IsPreTax = true; r.EffectiveFrom = Jul1;
        await svc.SaveCustomRateAsync(r);
        db.Db.ChangeTracker.Clear();

        Assert.Empty(await svc.GetEffectiveCustomRatesAsync(Jul1.AddDays(-1)));
        var found = Assert.Single(await svc.GetEffectiveCustomRatesAsync(Jul1));
        Assert.Equal(("NITA Levy", "NITA", CustomRateCalculationType.FlatAmount, 50m, true),
            (found.Name, found.Code, found.CalculationType, found.EmployerRate, found.IsPreTax));

        // A second rate may not take a code already in use.
        await Assert.ThrowsAsync<DbUpdateException>(() => svc.SaveCustomRateAsync(
            new CustomStatutoryRate { Name = "Copy", Code = "NITA", EffectiveFrom = Jul1 }));
        // The rejected rate stays tracked as Added after the failure; clearing stops the next save
        // from trying to write it again.
        db.Db.ChangeTracker.Clear();

        // Soft delete: the row stays with IsActive false, and both listing and lookup leave it
        // out. SingleAsync also shows that the duplicate was never written.
        await svc.DeleteCustomRateAsync(rate.Id);
        Assert.Empty(await svc.GetAllCustomRatesAsync());
        Assert.Empty(await svc.GetEffectiveCustomRatesAsync(Jul1));
        Assert.False((await db.Db.CustomStatutoryRates.SingleAsync()).IsActive);
    }

    [Fact]
    public async Task A_failed_rate_read_is_an_error_that_stops_payroll_not_a_missing_rate()
    {
        using var db = await SeededDb.CreateAsync();
        var co = await db.AddCompanyAsync();
        await db.AddEmployeeAsync(co, "Amina", 50000m);
        var payroll = db.Get<IPayrollService>();
        // The period is created before the tables are dropped, and Amina gives the run someone to
        // pay.
        var period = await payroll.CreatePayrollPeriodAsync(co.Id, 2025, 3);
        // A database that has lost its rate tables.
        await db.Db.Database.ExecuteSqlRawAsync(
            "DROP TABLE StatutorySettings; DROP TABLE NSSFRates; DROP TABLE SHIFRates; DROP TABLE TaxBands; DROP TABLE TaxTables; DROP TABLE CustomStatutoryRates");

        var svc = db.Get<IStatutoryRateService>();
        // Each lookup throws rather than returning null, so a broken database is not taken to mean
        // that no rate is in force.
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.GetEffectiveSettingsAsync(Jul1));
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.GetEffectiveNSSFRateAsync(Jul1));
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.GetEffectiveSHIFRateAsync(Jul1));
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.GetEffectiveTaxTableAsync(Jul1));
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.GetEffectiveCustomRatesAsync(Jul1));
        // Processing is refused with this message rather than running with missing rates.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => payroll.ProcessPayrollAsync(period.Id));
        Assert.Equal("The statutory rates could not be read.", refused.Message);
    }
}
