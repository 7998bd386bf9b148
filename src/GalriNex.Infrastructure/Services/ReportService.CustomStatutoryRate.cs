/*
 * Builds a plain-text contribution report for one named statutory rate in one payroll period and
 * returns it as UTF-8 bytes. It loads the period with its company, then every payroll entry with
 * its employee and detail lines. It then picks a layout: employee, employer and total columns if
 * any entry has an employer-side line for the rate, otherwise one amount column. Rows use detail
 * lines whose item name exactly equals the rate name, and a totals line and an employee count
 * close the text.
 */
using Microsoft.EntityFrameworkCore;
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;
using GalriNex.Infrastructure.Data;
using System.Text;

namespace GalriNex.Infrastructure.Services;

public partial class ReportService : IReportService
{
    /// <summary>
    /// Generic report for a statutory rate — shows employee and employer contributions with per-employee detail.
    /// </summary>
    public async Task<byte[]> GenerateCustomStatutoryRateReportAsync(int payrollPeriodId, string rateName)
    {
        var period = await _context.PayrollPeriods
            .Include(p => p.Company)
            .FirstOrDefaultAsync(p => p.Id == payrollPeriodId);
        // An unknown period gives an empty array rather than an exception, so callers must check
        // the length.
        if (period == null) return Array.Empty<byte>();

        var entries = await _context.PayrollEntries
            .Include(e => e.Employee)
            .Include(e => e.Details)
            .Where(e => e.PayrollPeriodId == payrollPeriodId)
            .OrderBy(e => e.Employee.EmployeeNumber)
            .ToListAsync();

        // One employer line in any entry switches the whole report to three columns. Employees who
        // only have a deduction then show 0.00 in the employer column.
        var isDual = entries.Any(e => e.Details.Any(d => d.Category == "Employer" && d.ItemName == rateName));

        var sb = new StringBuilder();
        sb.AppendLine($"{rateName.ToUpperInvariant()} CONTRIBUTION REPORT");
        sb.AppendLine($"{period.PeriodName}");
        sb.AppendLine($"Company: {period.Company?.Name}");
        sb.AppendLine(new string('=', 100));

        if (isDual)
        {
            sb.AppendLine($"{"Emp #",-10}{"Name",-30}{"ID/Passport",-15}{"Employee",14}{"Employer",14}{"Total",14}");
            sb.AppendLine(new string('-', 100));

            foreach (var entry in entries)
            {
                var empAmt = entry.Details.Where(d => d.Category == "Deduction" && d.ItemName == rateName).Sum(d => d.Amount);
                var erAmt = entry.Details.Where(d => d.Category == "Employer" && d.ItemName == rateName).Sum(d => d.Amount);
                // Rows whose sums are both zero are skipped. The totals below still sum every
                // entry, which changes nothing because skipped rows add zero.
                if (empAmt == 0 && erAmt == 0) continue;
                // Example: a deduction of 120.5 and an employer amount of 240 print as 120.50,
                // 240.00 and 360.50.
                sb.AppendLine($"{entry.Employee.EmployeeNumber,-10}{entry.Employee.FirstName + " " + entry.Employee.LastName,-30}{entry.Employee.NationalId,-15}{empAmt,14:N2}{erAmt,14:N2}{empAmt + erAmt,14:N2}");
            }

            var totalEmpAmt = entries.SelectMany(e => e.Details.Where(d => d.Category == "Deduction" && d.ItemName == rateName)).Sum(d => d.Amount);
            var totalErAmt = entries.SelectMany(e => e.Details.Where(d => d.Category == "Employer" && d.ItemName == rateName)).Sum(d => d.Amount);
            sb.AppendLine(new string('=', 100));
            // The label width of 55 equals the three leading columns (10+30+15), so the totals
            // line up under the amount columns.
            sb.AppendLine($"{"TOTAL",-55}{totalEmpAmt,14:N2}{totalErAmt,14:N2}{totalEmpAmt + totalErAmt,14:N2}");
        }
        else
        {
            sb.AppendLine($"{"Emp #",-10}{"Name",-30}{"ID/Passport",-15}{"Amount",14}");
            sb.AppendLine(new string('-', 100));

            foreach (var entry in entries)
            {
                var amt = entry.Details.Where(d => d.Category == "Deduction" && d.ItemName == rateName).Sum(d => d.Amount);
                if (amt == 0) continue;
                sb.AppendLine($"{entry.Employee.EmployeeNumber,-10}{entry.Employee.FirstName + " " + entry.Employee.LastName,-30}{entry.Employee.NationalId,-15}{amt,14:N2}");
            }

            var total = entries.SelectMany(e => e.Details.Where(d => d.Category == "Deduction" && d.ItemName == rateName)).Sum(d => d.Amount);
            sb.AppendLine(new string('=', 100));
            sb.AppendLine($"{"TOTAL",-55}{total,14:N2}");
        }

        sb.AppendLine();
        // Counts entries with any detail for the rate in any category. This can differ from the
        // printed rows, since an entry whose amount is zero is counted but not printed.
        sb.AppendLine($"  Total Employees: {entries.Count(e => e.Details.Any(d => d.ItemName == rateName))}");

        return Encoding.UTF8.GetBytes(sb.ToString());
    }
}
