/*
 * Builds fixed-width plain-text payroll reports and returns them as UTF-8 bytes: a monthly PAYE
 * return that merges every period ending in a month, per-period NSSF, SHIF and housing levy
 * contribution reports, and a bank payment listing. Each method first loads its company or period
 * through the shared _context and returns an empty byte array when that lookup fails. It then
 * loads payroll entries with their employees, sorted by employee number. Columns are padded with
 * alignment specifiers so that headers, rows and totals line up. SHIF and housing levy share
 * GenerateStatutoryReport and differ only in the title and the amount selectors they pass.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;
using GalriNex.Infrastructure.Data;

namespace GalriNex.Infrastructure.Services;

public partial class ReportService : IReportService
{
    /// <summary>
    /// Returns zero bytes, not a header-only report, when the company is missing or no period
    /// belongs to the month.
    /// </summary>
    public async Task<byte[]> GenerateP10ReportAsync(int companyId, int year, int month)
    {
        var company = await _context.Companies.FindAsync(companyId);
        if (company == null) return Array.Empty<byte>();

        // The DateTime constructor throws ArgumentOutOfRangeException for a month outside 1 to 12,
        // so such input fails here before any period query runs.
        var monthStart = new DateTime(year, month, 1);
        // This is midnight at the start of the month's last day, so the test below takes any
        // period ending on or before that day. For month 2 in a leap year it is the 29th.
        var monthEnd = monthStart.AddMonths(1).AddDays(-1);

        // Find monthly periods recorded for this month
        var periods = await _context.PayrollPeriods
            .Where(p => p.CompanyId == companyId && p.Year == year && p.Month == month && p.PayFrequency == PayFrequency.Monthly)
            .ToListAsync();

        // Non-monthly periods are returned in the month they end in, so one that spans two months
        // is declared once.
        var nonMonthlyPeriods = await _context.PayrollPeriods
            .Where(p => p.CompanyId == companyId && p.PayFrequency != PayFrequency.Monthly
                && p.EndDate <= monthEnd && p.EndDate >= monthStart)
            .ToListAsync();
        // The two queries take different frequencies, so no period is loaded twice and its entries
        // are not counted twice.
        periods.AddRange(nonMonthlyPeriods);

        // Only the absence of periods is checked; periods that have no entries still produce a
        // report with a header and zero totals.
        if (!periods.Any()) return Array.Empty<byte>();

        // Entity Framework translates Contains on this list into an SQL IN filter, so entries for
        // all merged periods are fetched in one query.
        var periodIds = periods.Select(p => p.Id).ToList();

        var entries = await _context.PayrollEntries
            .Include(e => e.Employee)
            .Where(e => periodIds.Contains(e.PayrollPeriodId))
            .ToListAsync();

        // An employee paid in several periods that end in the month, such as four weekly runs, is
        // merged into one row with summed amounts.
        var summaries = entries
            .GroupBy(e => e.EmployeeId)
            .Select(g => new
            {
                Employee = g.First().Employee,
                GrossPay = g.Sum(e => e.GrossPay),
                TaxableIncome = g.Sum(e => e.TaxableIncome),
                PAYE = g.Sum(e => e.PAYE)
            })
            .OrderBy(s => s.Employee.EmployeeNumber)
            .ToList();

        // The month name comes from the current culture, so the title's language follows the
        // thread culture of the caller.
        var monthName = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(month);
        var sb = new StringBuilder();
        sb.AppendLine("                  KENYA REVENUE AUTHORITY");
        sb.AppendLine($"          MONTHLY P.A.Y.E. RETURN (P10) - {monthName} {year}");
        sb.AppendLine(new string('=', 100));
        sb.AppendLine($"Employer Name: {company.Name}");
        sb.AppendLine($"Employer PIN:  {company.KRAPin}");
        sb.AppendLine(new string('-', 100));
        // The widths 15 + 30 + 14 + 16 + 14 add up to 89 characters, which fits inside the
        // 100-character rules.
        sb.AppendLine($"{"Employee PIN",-15}{"Employee Name",-30}{"Gross Pay",14}{"Taxable Income",16}{"PAYE",14}");
        sb.AppendLine(new string('-', 100));

        foreach (var s in summaries)
        {
            // Alignment only pads and never truncates, so a name longer than 30 characters pushes
            // the amount columns to the right on that row.
            sb.AppendLine($"{s.Employee.KRAPin,-15}{s.Employee.FirstName + " " + s.Employee.LastName,-30}{s.GrossPay,14:N2}{s.TaxableIncome,16:N2}{s.PAYE,14:N2}");
        }

        sb.AppendLine(new string('=', 100));
        // TOTAL is padded to 45, the width of the PIN and name columns together, so each sum sits
        // under its own header.
        sb.AppendLine($"{"TOTAL",-45}{summaries.Sum(s => s.GrossPay),14:N2}{summaries.Sum(s => s.TaxableIncome),16:N2}{summaries.Sum(s => s.PAYE),14:N2}");

        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    public async Task<byte[]> GenerateSHIFReportAsync(int payrollPeriodId)
    {
        // The employee and employer SHIF amounts are read from the stored entry fields and are not
        // computed here.
        return await GenerateStatutoryReport(payrollPeriodId, "SHIF (SOCIAL HEALTH INSURANCE FUND)",
            e => e.SHIF, e => e.EmployerSHIF);
    }

    public async Task<byte[]> GenerateNSSFReportAsync(int payrollPeriodId)
    {
        // NSSF does not use GenerateStatutoryReport because it needs tier columns and an employer
        // share derived from gross pay.
        var period = await _context.PayrollPeriods
            .Include(p => p.Company)
            .FirstOrDefaultAsync(p => p.Id == payrollPeriodId);
        if (period == null) return Array.Empty<byte>();

        var entries = await _context.PayrollEntries
            .Include(e => e.Employee)
            .Where(e => e.PayrollPeriodId == payrollPeriodId)
            .OrderBy(e => e.Employee.EmployeeNumber)
            .ToListAsync();

        var sb = new StringBuilder();
        sb.AppendLine("            NSSF CONTRIBUTION REPORT");
        sb.AppendLine($"            {period.PeriodName}");
        sb.AppendLine($"Company: {period.Company?.Name}    NSSF No: {period.Company?.NSSFNumber}");
        sb.AppendLine(new string('=', 150));
        sb.AppendLine($"{"Emp #",-10}{"Name",-25}{"NSSF No",-15}{"Ee Tier I",12}{"Ee Tier II",12}{"Ee Total",12}{"Er Tier I",12}{"Er Tier II",12}{"Er Total",12}{"Grand Total",14}");
        sb.AppendLine(new string('-', 150));

        foreach (var e in entries)
        {
            var erTierI = Math.Round(Math.Min(e.GrossPay, 8000) * 0.06m, 2);
            // The guard keeps Tier II at zero for gross pay of 8,000 or less. For gross 200,000
            // the cap gives (108,000 − 8,000) × 0.06 = 6,000.
            var erTierII = e.GrossPay > 8000
                ? Math.Round((Math.Min(e.GrossPay, 108000) - 8000) * 0.06m, 2)
                : 0m;
            var erTotal = erTierI + erTierII;

            // The employee columns use the values stored on the entry, and the grand total adds
            // the stored employee total to the recomputed employer total.
            sb.AppendLine($"{e.Employee.EmployeeNumber,-10}{e.Employee.FirstName + " " + e.Employee.LastName,-25}{e.Employee.NSSFNumber ?? "",-15}{e.NSSFTierI,12:N2}{e.NSSFTierII,12:N2}{e.TotalNSSF,12:N2}{erTierI,12:N2}{erTierII,12:N2}{erTotal,12:N2}{e.TotalNSSF + erTotal,14:N2}");
        }

        sb.AppendLine(new string('=', 150));
        var totalTierI = entries.Sum(e => e.NSSFTierI);
        var totalTierII = entries.Sum(e => e.NSSFTierII);
        var totalEmpNSSF = entries.Sum(e => e.TotalNSSF);
        // These totals repeat the per-row formula and round each entry before summing, so they
        // match the rows. A rate or cap change must be made here and in the loop above.
        var totalErTierI = entries.Sum(e => Math.Round(Math.Min(e.GrossPay, 8000) * 0.06m, 2));
        var totalErTierII = entries.Sum(e => e.GrossPay > 8000 ? Math.Round((Math.Min(e.GrossPay, 108000) - 8000) * 0.06m, 2) : 0m);
        // This value is printed under Grand Total, so it combines the employee and employer
        // amounts.
        var totalErNSSF = totalEmpNSSF + totalErTierI + totalErTierII;
        // TOTAL is padded to 50, the combined width of the number, name and NSSF number columns.
        sb.AppendLine($"{"TOTAL",-50}{totalTierI,12:N2}{totalTierII,12:N2}{totalEmpNSSF,12:N2}{totalErTierI,12:N2}{totalErTierII,12:N2}{totalErTierI + totalErTierII,12:N2}{totalErNSSF,14:N2}");
        sb.AppendLine();
        sb.AppendLine($"  Tier I:  6% of first KES 8,000 (Employee + Employer)");
        sb.AppendLine($"  Tier II: 6% of KES 8,001 - 108,000 (Employee + Employer)");
        sb.AppendLine($"  Total Employees: {entries.Count}");

        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    public async Task<byte[]> GenerateHousingLevyReportAsync(int payrollPeriodId)
    {
        // The housing levy has the same layout as SHIF, with employer amounts taken from
        // EmployerHousingLevy.
        return await GenerateStatutoryReport(payrollPeriodId, "AFFORDABLE HOUSING LEVY",
            e => e.HousingLevy, e => e.EmployerHousingLevy);
    }

    /// <summary>
    /// When employerAmount is null, the report has a single Amount column and no employer or
    /// combined totals.
    /// </summary>
    private async Task<byte[]> GenerateStatutoryReport(int payrollPeriodId, string title,
        Func<PayrollEntry, decimal> employeeAmount, Func<PayrollEntry, decimal>? employerAmount = null)
    {
        var period = await _context.PayrollPeriods
            .Include(p => p.Company)
            .FirstOrDefaultAsync(p => p.Id == payrollPeriodId);
        if (period == null) return Array.Empty<byte>();

        var entries = await _context.PayrollEntries
            .Include(e => e.Employee)
            .Where(e => e.PayrollPeriodId == payrollPeriodId)
            .OrderBy(e => e.Employee.EmployeeNumber)
            .ToListAsync();

        var sb = new StringBuilder();
        sb.AppendLine($"{title} CONTRIBUTION REPORT");
        sb.AppendLine($"{period.PeriodName}");
        sb.AppendLine($"Company: {period.Company?.Name}");
        sb.AppendLine(new string('=', 100));

        if (employerAmount != null)
        {
            sb.AppendLine($"{"Emp #",-10}{"Name",-30}{"ID/Passport",-15}{"Employee",14}{"Employer",14}{"Total",14}");
            sb.AppendLine(new string('-', 100));
            foreach (var e in entries)
            {
                var empAmt = employeeAmount(e);
                var erAmt = employerAmount(e);
                // A null NationalId prints as an empty string, because interpolation renders null
                // that way, so the row still aligns.
                sb.AppendLine($"{e.Employee.EmployeeNumber,-10}{e.Employee.FirstName + " " + e.Employee.LastName,-30}{e.Employee.NationalId,-15}{empAmt,14:N2}{erAmt,14:N2}{empAmt + erAmt,14:N2}");
            }
            sb.AppendLine(new string('=', 100));
            // Each Sum makes its own pass over entries and calls the selectors again. TOTAL is
            // padded to 55, which is 10 + 30 + 15, to align with the amount columns.
            sb.AppendLine($"{"TOTAL",-55}{entries.Sum(employeeAmount),14:N2}{entries.Sum(employerAmount),14:N2}{entries.Sum(e => employeeAmount(e) + employerAmount(e)),14:N2}");
        }
        else
        {
            sb.AppendLine($"{"Emp #",-10}{"Name",-30}{"ID/Passport",-15}{"Amount",14}");
            sb.AppendLine(new string('-', 100));
            foreach (var e in entries)
            {
                sb.AppendLine($"{e.Employee.EmployeeNumber,-10}{e.Employee.FirstName + " " + e.Employee.LastName,-30}{e.Employee.NationalId,-15}{employeeAmount(e),14:N2}");
            }
            sb.AppendLine(new string('=', 100));
            sb.AppendLine($"{"TOTAL",-55}{entries.Sum(employeeAmount),14:N2}");
        }

        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    public async Task<byte[]> GenerateBankFileAsync(int payrollPeriodId)
    {
        var period = await _context.PayrollPeriods
            .Include(p => p.Company)
            .FirstOrDefaultAsync(p => p.Id == payrollPeriodId);
        if (period == null) return Array.Empty<byte>();

        // Only employees paid by bank transfer are listed, so other employees are left out of both
        // the count and the total.
        var entries = await _context.PayrollEntries
            .Include(e => e.Employee)
            .Where(e => e.PayrollPeriodId == payrollPeriodId && e.Employee.PaymentMethod == PaymentMethod.BankTransfer)
            .OrderBy(e => e.Employee.EmployeeNumber)
            .ToListAsync();

        var sb = new StringBuilder();
        sb.AppendLine("            BANK PAYMENT FILE");
        sb.AppendLine($"            {period.PeriodName}");
        sb.AppendLine($"Company: {period.Company?.Name}");
        // The timestamp uses the server's local clock, so two runs for the same period produce
        // different bytes.
        sb.AppendLine($"Generated: {DateTime.Now:dd/MM/yyyy HH:mm}");
        sb.AppendLine(new string('=', 132));
        sb.AppendLine($"{"No",-5}{"Emp #",-10}{"Employee Name",-25}{"Bank Name",-20}{"Branch",-15}{"Account Number",-18}{"Net Pay (KES)",16}  {"Reference",-22}");
        sb.AppendLine(new string('-', 132));

        // The count doubles as the row number, starting at 1 for the first entry.
        int count = 0;
        decimal total = 0;

        foreach (var e in entries)
        {
            count++;
            total += e.NetPay;
            // The reference pads the month to two digits with D2, so month 3 of year Y for
            // employee EMP7 gives SAL-Y03-EMP7.
            sb.AppendLine($"{count,-5}{e.Employee.EmployeeNumber,-10}{e.Employee.FirstName + " " + e.Employee.LastName,-25}{e.Employee.BankName ?? "",-20}{e.Employee.BankBranch ?? "",-15}{e.Employee.BankAccountNumber ?? "",-18}{e.NetPay,16:N2}  {"SAL-" + period.Year + period.Month.ToString("D2") + "-" + e.Employee.EmployeeNumber,-22}");
        }

        sb.AppendLine(new string('=', 132));
        // The padding of 75 plus a blank 18-character field equals the width of the columns before
        // Net Pay (5 + 10 + 25 + 20 + 15 + 18), so the total lines up under that header.
        sb.AppendLine($"{"TOTAL",-75}{"",18}{total,16:N2}");
        sb.AppendLine();
        sb.AppendLine($"  Total Employees: {count}");
        sb.AppendLine($"  Total Amount: KES {total:N2}");
        sb.AppendLine();
        sb.AppendLine("  Use Export to save as CSV for bank upload.");

        return Encoding.UTF8.GetBytes(sb.ToString());
    }
}
