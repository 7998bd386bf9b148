/*
 * Builds a plain-text comparison of two payroll periods and returns it as UTF-8 bytes. Both
 * periods' entries are loaded with their employee, period and detail rows. A local helper then
 * writes each metric as one fixed-width row showing period 1, period 2 and their difference. Fixed
 * statutory totals come first, followed by one row per deduction item name found in either period.
 */
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;
using GalriNex.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System.Text;

namespace GalriNex.Infrastructure.Services;

public partial class ReportService : IReportService
{
    public async Task<byte[]> GenerateVarianceReportAsync(int payrollPeriodId1, int payrollPeriodId2)
    {
        var entries1 = await _context.PayrollEntries.Include(e => e.Employee).Include(e => e.PayrollPeriod).Include(e => e.Details).Where(e => e.PayrollPeriodId == payrollPeriodId1).ToListAsync();
        var entries2 = await _context.PayrollEntries.Include(e => e.Employee).Include(e => e.PayrollPeriod).Include(e => e.Details).Where(e => e.PayrollPeriodId == payrollPeriodId2).ToListAsync();
        
        // Period names come from the first loaded entry. A period with no entries gives null here,
        // and the header falls back to a generic label.
        var p1 = entries1.FirstOrDefault()?.PayrollPeriod;
        var p2 = entries2.FirstOrDefault()?.PayrollPeriod;

        var sb = new StringBuilder();
        sb.AppendLine("PAYROLL VARIANCE REPORT");
        sb.AppendLine($"Comparing: {p1?.PeriodName ?? "Period 1"} vs {p2?.PeriodName ?? "Period 2"}");
        sb.AppendLine(new string('=', 80));

        // Column widths of 30, 16, 16 and 16 add up to 78, which fits inside the 80-character rule
        // lines.
        sb.AppendLine($"{"Metric",-30}{"Period 1",16}{"Period 2",16}{"Variance",16}");
        sb.AppendLine(new string('-', 80));

        void AppendLine(string name, decimal v1, decimal v2)
        {
            // Variance is period 2 minus period 1, so a rise shows as positive: 1,000.00 then
            // 1,250.00 gives 250.00.
            var variance = v2 - v1;
            sb.AppendLine($"{name,-30}{v1,16:N2}{v2,16:N2}{variance,16:N2}");
        }

        // The employee count is the number of entries, passed as a decimal, so it also prints with
        // two decimals, for example 12.00.
        AppendLine("Total Employees", entries1.Count, entries2.Count);
        AppendLine("Total Gross Pay", entries1.Sum(e => e.GrossPay), entries2.Sum(e => e.GrossPay));
        AppendLine("Total Net Pay", entries1.Sum(e => e.NetPay), entries2.Sum(e => e.NetPay));
        AppendLine("Total PAYE", entries1.Sum(e => e.PAYE), entries2.Sum(e => e.PAYE));
        AppendLine("Total SHIF", entries1.Sum(e => e.SHIF), entries2.Sum(e => e.SHIF));
        AppendLine("Total NSSF", entries1.Sum(e => e.TotalNSSF), entries2.Sum(e => e.TotalNSSF));
        AppendLine("Total Housing Levy", entries1.Sum(e => e.HousingLevy), entries2.Sum(e => e.HousingLevy));
        AppendLine("Total HELB", entries1.Sum(e => e.HELBDeduction), entries2.Sum(e => e.HELBDeduction));
        
        // Compare Deductions
        var deductionNames = entries1.Concat(entries2).SelectMany(e => e.Details.Where(d => d.Category == "Deduction" || d.Category == "OtherDeduction")).Select(d => d.ItemName).Distinct().OrderBy(n => n);

        // Names are matched exactly and sorted. A name present in only one period sums to 0.00 in
        // the other.
        foreach (var name in deductionNames)
        {
            var vSum1 = entries1.SelectMany(e => e.Details.Where(d => (d.Category == "Deduction" || d.Category == "OtherDeduction") && d.ItemName == name)).Sum(d => d.Amount);
            var vSum2 = entries2.SelectMany(e => e.Details.Where(d => (d.Category == "Deduction" || d.Category == "OtherDeduction") && d.ItemName == name)).Sum(d => d.Amount);
            AppendLine($"Total {name}", vSum1, vSum2);
        }

        return Encoding.UTF8.GetBytes(sb.ToString());
    }
}
