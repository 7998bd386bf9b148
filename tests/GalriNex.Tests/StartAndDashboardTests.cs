/*
 * Exercises the start-up licence, dashboard and backup services, each test building its own seeded
 * database and resolving services through db.Get. The dashboard test builds its data through the
 * same payroll and employee services the screens use. It then checks the dashboard figures against
 * totals that the payroll runs produced. The backup test writes a copy, changes the live data,
 * restores and reads again, so the check depends on that order of backup, change and restore.
 */
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;
using GalriNex.Infrastructure.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace GalriNex.Tests;

public class StartAndDashboardTests
{
    [Fact]
    public async Task Licence_is_the_trial_and_a_made_up_key_is_refused()
    {
        using var db = await SeededDb.CreateAsync();
        var licence = db.Get<ILicenseService>();

        // A fresh database holds no activation, so validation reports the trial: valid, at most 5
        // employees, and between 1 and 30 days left.
        var result = licence.ValidateLicense();
        Assert.True(result.IsValid);
        Assert.True(result.IsTrial);
        Assert.Equal(LicenseType.Trial, result.Type);
        Assert.Equal(5, result.MaxEmployees);
        Assert.InRange(result.TrialDaysRemaining, 1, 30);
        // The static LicenseGuard is checked as well, so validation must leave it in step with the
        // returned result.
        Assert.True(LicenseGuard.HasValidLicense);
        Assert.Equal(5, LicenseGuard.MaxEmployees);

        // As LicenseActivationViewModel.Activate passes it: trimmed text, never a signed key.
        Assert.False(licence.ActivateLicense("GALRI-1234-5678-ABCD"));
        Assert.False(licence.ActivateLicense("eyJMaWNlbnNlS2V5IjoiWCJ9.bm90LWEtc2lnbmF0dXJl"));
        // Both refusals leave the trial in place rather than switching or clearing it.
        Assert.True(licence.ValidateLicense().IsTrial);
    }

    [Fact]
    public async Task Dashboard_gives_the_counts_the_last_processed_period_and_the_trends()
    {
        using var db = await SeededDb.CreateAsync();
        var company = await db.AddCompanyAsync();
        // First day of the current month, the boundary for new hires and for splitting last
        // month's run from this one.
        var monthStart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        await db.AddEmployeeAsync(company, "Amina", 50000m);
        await db.AddEmployeeAsync(company, "Baraka", 30000m, "Operations");
        await db.AddEmployeeAsync(company, "Chege", 40000m, "Operations", e => e.DateOfJoining = monthStart);

        // As PayrollViewModel creates and processes periods; Chege joins this month only.
        var payroll = db.Get<IPayrollService>();
        // Last month's run pays only Amina and Baraka because Chege joins on monthStart: gross
        // 50,000 + 30,000 = 80,000.
        var last = await payroll.CreatePayrollPeriodAsync(company.Id, monthStart.AddMonths(-1).Year, monthStart.AddMonths(-1).Month, PayFrequency.Monthly, null);
        last = await payroll.ProcessPayrollAsync(last.Id);
        var current = await payroll.CreatePayrollPeriodAsync(company.Id, monthStart.Year, monthStart.Month, PayFrequency.Monthly, null);
        current = await payroll.ProcessPayrollAsync(current.Id);
        // Next month's period is created but never processed, so it counts in RecentPayrolls (3)
        // but not in the trends or totals.
        await payroll.CreatePayrollPeriodAsync(company.Id, monthStart.AddMonths(1).Year, monthStart.AddMonths(1).Month, PayFrequency.Monthly, null);

        // Deactivated as EmployeeListViewModel does: a termination this month.
        var daudi = await db.AddEmployeeAsync(company, "Daudi", 25000m);
        await db.Get<IEmployeeService>().DeactivateEmployeeAsync(daudi.Id);

        var data = await db.Get<IDashboardService>().GetDashboardDataAsync(company.Id);

        // Daudi is inactive, so he is left out of both counts (3 total, 3 active) and shows up
        // only as this month's single termination.
        Assert.Equal(3, data.TotalEmployees);
        Assert.Equal(3, data.ActiveEmployees);
        Assert.Equal(1, data.NewHiresThisMonth);
        Assert.Equal(1, data.TerminationsThisMonth);
        // Average of the three active salaries: (50,000 + 30,000 + 40,000) / 3 = 40,000.
        Assert.Equal(40000m, data.AverageSalary);
        // SHIF 2.75 %, NSSF 6 % of pay to 8,000 plus 6 % of the rest, Housing Levy 1.5 %.
        Assert.Equal(120000m, data.TotalPayrollCost);
        Assert.Equal(current.TotalNetPay, data.TotalNetPay);
        // On 120,000 gross: SHIF 2.75 % = 3,300; NSSF 6 % across both tiers = 7,200 (Amina 3,000,
        // Baraka 1,800, Chege 2,400); Housing Levy 1.5 % = 1,800.
        Assert.Equal(current.TotalPAYE + 3300m + 7200m + 1800m, data.TotalStatutoryDeductions);
        // Net pay is gross less PAYE and the three levies, so no other deduction may enter the
        // run.
        Assert.Equal(120000m - data.TotalStatutoryDeductions, data.TotalNetPay);

        // Operations holds Baraka and Chege (30,000 + 40,000 = 70,000), and the asserted order
        // puts it ahead of Finance.
        Assert.Equal(new[] { ("Operations", 2, 70000m), ("Finance", 1, 50000m) },
            data.DepartmentBreakdown.Select(d => (d.DepartmentName, d.EmployeeCount, d.TotalCost)));
        Assert.Equal(new[] { (last.PeriodName, 80000m), (current.PeriodName, 120000m) },
            data.MonthlyTrends.Select(t => (t.Month, t.GrossPay)));
        // The same rates applied to last month's 80,000 give 2,200, 4,800 and 1,200.
        Assert.Equal(last.TotalPAYE + 2200m + 4800m + 1200m, data.MonthlyTrends[0].Deductions);
        Assert.Equal(3, data.RecentPayrolls.Count);
    }

    [Fact]
    public async Task Backup_then_restore_brings_back_the_backed_up_data()
    {
        using var db = await SeededDb.CreateAsync();
        var company = await db.AddCompanyAsync();
        var backup = db.Get<IBackupService>();

        // As MainViewModel.BackupDatabase: the folder of the chosen file.
        var folder = Path.Combine(db.Folder, "backups");
        var copy = await backup.BackupDatabaseAsync(folder);
        // The service picks the file name but must place the file in the given folder.
        Assert.Equal(folder, Path.GetDirectoryName(copy));

        db.Db.Departments.Add(new Department { Name = "Logistics", Code = "LOG", CompanyId = company.Id, CreatedBy = "System" });
        await db.Db.SaveChangesAsync();

        // Logistics was added after the backup, so restoring must drop it.
        await backup.RestoreDatabaseAsync(copy);
        // Pooled SQLite connections are cleared and the tracker emptied so the read below sees the
        // restored file, not cached state.
        SqliteConnection.ClearAllPools();
        db.Db.ChangeTracker.Clear();
        Assert.Equal(new[] { "Finance", "Operations" }, await db.Db.Departments.OrderBy(d => d.Name).Select(d => d.Name).ToArrayAsync());

        // A missing backup file is refused with this exact message.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => backup.RestoreDatabaseAsync(copy + ".gone"));
        Assert.Equal("Backup file not found.", missing.Message);
    }
}
