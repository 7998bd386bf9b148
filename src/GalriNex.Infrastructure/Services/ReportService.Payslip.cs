/*
 * Builds a fixed-width plain-text payslip for one payroll entry and returns it as UTF-8 bytes. The
 * method loads the entry together with its employee, the employee's company, department and
 * designation, its payroll period and its detail lines in one query, then writes the header,
 * earnings, deductions, net pay and a tax computation block. Every amount is printed exactly as
 * stored on the entry or its detail lines, so the percentages in the labels are text only and
 * nothing is recalculated here.
 */
using Microsoft.EntityFrameworkCore;
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Infrastructure.Data;
using System.Text;

namespace GalriNex.Infrastructure.Services;

public partial class ReportService : IReportService
{
    public async Task<byte[]> GeneratePayslipAsync(int payrollEntryId)
    {
        // Runs before the database query, so nothing is read if this call throws.
        LicenseGuard.EnforceValidLicense();

        // All the navigations used below are eager-loaded here, because the text is built after
        // the query and lazy loading is not relied on; the required references such as Employee
        // and PayrollPeriod are dereferenced without null checks.
        var entry = await _context.PayrollEntries
            .Include(e => e.Employee).ThenInclude(emp => emp.Company)
            .Include(e => e.Employee).ThenInclude(emp => emp.Department)
            .Include(e => e.Employee).ThenInclude(emp => emp.Designation)
            .Include(e => e.PayrollPeriod)
            .Include(e => e.Details)
            .FirstOrDefaultAsync(e => e.Id == payrollEntryId);

        // An unknown id gives a zero-length array rather than an exception, so callers must treat
        // an empty result as not found.
        if (entry == null) return Array.Empty<byte>();

        var sb = new StringBuilder();
        // The 67-character rules frame the columns: a 2-space indent, a 49-wide left-aligned label
        // and a 14-wide right-aligned amount give 65 characters.
        var line = new string('=', 67);
        var dline = new string('-', 67);

        sb.AppendLine(line);
        sb.AppendLine("                         PAYSLIP");
        sb.AppendLine($"                    {entry.Employee.Company?.Name ?? "Company"}");
        sb.AppendLine($"              KRA PIN: {entry.Employee.Company?.KRAPin}");
        sb.AppendLine(line);
        sb.AppendLine($"  Period: {entry.PayrollPeriod.PeriodName}");
        sb.AppendLine($"  Pay Date: {entry.PayrollPeriod.PayDate?.ToString("dd/MM/yyyy") ?? "N/A"}");
        sb.AppendLine(line);
        sb.AppendLine($"  Employee No:   {entry.Employee.EmployeeNumber}");
        // TrimEnd only drops trailing spaces, for example when the last name is empty; a missing
        // middle name still leaves two spaces between the first and last names.
        sb.AppendLine($"  Name:          {entry.Employee.FirstName} {entry.Employee.MiddleName} {entry.Employee.LastName}".TrimEnd());
        sb.AppendLine($"  Department:    {entry.Employee.Department?.Name}");
        sb.AppendLine($"  Designation:   {entry.Employee.Designation?.Title}");
        sb.AppendLine($"  KRA PIN:       {entry.Employee.KRAPin}");
        sb.AppendLine($"  NSSF No:       {entry.Employee.NSSFNumber}");
        sb.AppendLine($"  NHIF No:       {entry.Employee.SHIFNumber}");
        sb.AppendLine(line);
        sb.AppendLine($"  {"EARNINGS",-49}{"AMOUNT (KES)",14}");
        sb.AppendLine(dline);
        sb.AppendLine($"  {"Basic Salary",-49}{entry.BasicSalary,14:N2}");
        // Optional earnings appear only when positive, while basic salary is always printed, even
        // at zero.
        if (entry.HousingAllowance > 0) sb.AppendLine($"  {"Housing Allowance",-49}{entry.HousingAllowance,14:N2}");
        if (entry.TransportAllowance > 0) sb.AppendLine($"  {"Transport Allowance",-49}{entry.TransportAllowance,14:N2}");
        if (entry.MedicalAllowance > 0) sb.AppendLine($"  {"Medical Allowance",-49}{entry.MedicalAllowance,14:N2}");
        if (entry.OtherAllowances > 0) sb.AppendLine($"  {"Other Allowances",-49}{entry.OtherAllowances,14:N2}");
        if (entry.LeaveAllowance > 0) sb.AppendLine($"  {"Leave Allowance",-49}{entry.LeaveAllowance,14:N2}");
        if (entry.OvertimePay > 0) sb.AppendLine($"  {"Overtime Pay",-49}{entry.OvertimePay,14:N2}");
        if (entry.BonusPay > 0) sb.AppendLine($"  {"Bonus",-49}{entry.BonusPay,14:N2}");
        sb.AppendLine(line);
        sb.AppendLine($"  {"GROSS PAY",-49}{entry.GrossPay,14:N2}");
        sb.AppendLine(line);
        sb.AppendLine($"  {"DEDUCTIONS",-49}{"AMOUNT (KES)",14}");
        sb.AppendLine(dline);
        sb.AppendLine($"  {"PAYE (Income Tax)",-49}{entry.PAYE,14:N2}");
        sb.AppendLine($"  {"SHIF (2.75% of Gross)",-49}{entry.SHIF,14:N2}");
        sb.AppendLine($"  {"NSSF Tier I  (6% of first 8,000)",-49}{entry.NSSFTierI,14:N2}");
        sb.AppendLine($"  {"NSSF Tier II (6% of 8,001-108,000)",-49}{entry.NSSFTierII,14:N2}");
        sb.AppendLine($"  {"NSSF Total",-49}{entry.TotalNSSF,14:N2}");
        sb.AppendLine($"  {"Housing Levy (1.5%)",-49}{entry.HousingLevy,14:N2}");
        if (entry.HELBDeduction > 0) sb.AppendLine($"  {"HELB Deduction",-49}{entry.HELBDeduction,14:N2}");
        if (entry.Details != null)
        {
            // Detail lines of both deduction categories are listed in the deductions section, with
            // "Deduction" before "OtherDeduction" and then alphabetical by item name.
            foreach (var d in entry.Details
                .Where(d => d.Category == "Deduction" || d.Category == "OtherDeduction")
                .OrderBy(d => d.Category)
                .ThenBy(d => d.ItemName))
            {
                sb.AppendLine($"  {d.ItemName,-49}{d.Amount,14:N2}");
            }
        }
        sb.AppendLine(line);
        sb.AppendLine($"  {"TOTAL DEDUCTIONS",-49}{entry.TotalDeductions,14:N2}");
        sb.AppendLine(line);
        sb.AppendLine($"  {"NET PAY",-49}{entry.NetPay,14:N2}");
        sb.AppendLine(line);
        sb.AppendLine();

        // Tax Computation Block
        sb.AppendLine("  TAX COMPUTATION");
        sb.AppendLine(dline);
        sb.AppendLine($"  {"Gross Pay",-49}{entry.GrossPay,14:N2}");
        // Subtracted items are printed in brackets: a 48-wide label, "(", a 13-wide amount and ")"
        // also total 63 characters, so the closing bracket lands in the final column used by the
        // unbracketed amounts.
        sb.AppendLine($"  {"Less: NSSF Tier I",-48}({entry.NSSFTierI,13:N2})");
        sb.AppendLine($"  {"Less: NSSF Tier II",-48}({entry.NSSFTierII,13:N2})");
        sb.AppendLine($"  {"Less: SHIF",-48}({entry.SHIF,13:N2})");
        sb.AppendLine($"  {"Less: Housing Levy",-48}({entry.HousingLevy,13:N2})");
        if (entry.PensionContribution > 0) sb.AppendLine($"  {"Less: Pension Contribution",-48}({entry.PensionContribution,13:N2})");
        if (entry.DisabilityExemption > 0) sb.AppendLine($"  {"Less: Disability Exemption",-48}({entry.DisabilityExemption,13:N2})");
        if (entry.Details != null)
        {
            // Only "Deduction" detail lines are shown as subtractions from gross pay here, in
            // collection order; "OtherDeduction" lines appear only in the deductions section
            // above.
            foreach (var d in entry.Details.Where(d => d.Category == "Deduction"))
            {
                var label = $"Less: {d.ItemName}";
                sb.AppendLine($"  {label,-48}({d.Amount,13:N2})");
            }
        }
        // Taxable income, tax and reliefs come from stored fields, so these lines need not add up
        // from the figures printed above them.
        sb.AppendLine($"  {"Taxable Income",-49}{entry.TaxableIncome,14:N2}");
        sb.AppendLine($"  {"Tax Before Relief",-49}{entry.TaxBeforeRelief,14:N2}");
        sb.AppendLine($"  {"Less: Personal Relief",-48}({entry.PersonalRelief,13:N2})");
        if (entry.InsuranceRelief > 0) sb.AppendLine($"  {"Less: Insurance Relief (SHIF)",-48}({entry.InsuranceRelief,13:N2})");
        if (entry.AHLRelief > 0) sb.AppendLine($"  {"Less: AHL Relief (Housing Levy)",-48}({entry.AHLRelief,13:N2})");
        sb.AppendLine($"  {"PAYE Payable",-49}{entry.PAYE,14:N2}");
        sb.AppendLine(line);
        sb.AppendLine($"  Payment Method: {entry.Employee.PaymentMethod}");
        // The bank line is skipped when the bank name is null or empty, even if an account number
        // is stored.
        if (!string.IsNullOrEmpty(entry.Employee.BankName))
            sb.AppendLine($"  Bank: {entry.Employee.BankName} - A/C: {entry.Employee.BankAccountNumber}");
        sb.AppendLine();
        sb.AppendLine("  This is a computer-generated payslip. No signature required.");
        sb.AppendLine(line);

        // The text is encoded as UTF-8, so company or employee names with non-ASCII characters are
        // kept. Those characters may use more than one byte each, but each one still takes a
        // single column in the layout.
        return Encoding.UTF8.GetBytes(sb.ToString());
    }
}
