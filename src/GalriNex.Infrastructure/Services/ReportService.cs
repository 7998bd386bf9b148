/*
 * Builds plain-text payroll reports and returns them as UTF-8 byte arrays: a bundle of every
 * payslip in a period, a fixed-width summary table for a period, and a yearly tax deduction card
 * for one employee. Each method loads its rows through the database context with Entity Framework.
 * It lays out columns with interpolation alignment, where a negative width pads on the right and a
 * positive width pads on the left. It encodes the finished text at the end. An unknown period or
 * employee gives an empty array, and so does a bundle request for a period with no entries.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using GalriNex.Application.Interfaces;
using GalriNex.Infrastructure.Data;

namespace GalriNex.Infrastructure.Services;

public partial class ReportService : IReportService
{
    private readonly PayrollDbContext _context;

    public ReportService(PayrollDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Joins the payslip text for each entry in employee-number order, with a form-feed character
    /// between payslips so each one starts a new page when printed.
    /// </summary>
    public async Task<byte[]> GenerateAllPayslipsAsync(int payrollPeriodId)
    {
        var entries = await _context.PayrollEntries
            .Include(e => e.Employee)
            .Where(e => e.PayrollPeriodId == payrollPeriodId)
            .OrderBy(e => e.Employee.EmployeeNumber)
            .ToListAsync();

        if (!entries.Any())
        {
            return Array.Empty<byte>();
        }

        var allPayslips = new StringBuilder();
        foreach (var entry in entries)
        {
            // Each call to GeneratePayslipAsync takes only an entry id, and its bytes are decoded
            // back to a string before they are appended.
            var payslipBytes = await GeneratePayslipAsync(entry.Id);
            if (payslipBytes.Length > 0)
            {
                // The separator goes only between two non-empty payslips. Empty results are
                // skipped, so the output never has a leading separator or a blank page.
                if (allPayslips.Length > 0) allPayslips.Append('\f');
                allPayslips.Append(Encoding.UTF8.GetString(payslipBytes));
            }
        }

        return Encoding.UTF8.GetBytes(allPayslips.ToString());
    }

    public async Task<byte[]> GeneratePayrollSummaryAsync(int payrollPeriodId)
    {
        var period = await _context.PayrollPeriods
            .Include(p => p.Company)
            .FirstOrDefaultAsync(p => p.Id == payrollPeriodId);

        if (period == null) return Array.Empty<byte>();

        // Details are loaded because the dynamic deduction columns come from them. Department is
        // loaded through ThenInclude for the Department column.
        var entries = await _context.PayrollEntries
            .Include(e => e.Employee).ThenInclude(emp => emp.Department)
            .Include(e => e.Details)
            .Where(e => e.PayrollPeriodId == payrollPeriodId)
            .OrderBy(e => e.Employee.EmployeeNumber)
            .ToListAsync();

        // Dynamically identify all unique deduction labels across the entire period
        var deductionNames = entries
            .SelectMany(e => e.Details.Where(d => d.Category == "Deduction" || d.Category == "OtherDeduction"))
            .Select(d => d.ItemName)
            .Distinct()
            .OrderBy(n => n)
            .ToList();

        var sb = new StringBuilder();
        sb.AppendLine($"PAYROLL SUMMARY - {period.PeriodName}");
        sb.AppendLine($"Company: {period.Company?.Name}");
        sb.AppendLine($"Generated: {DateTime.Now:dd/MM/yyyy HH:mm}");

        // Build dynamic header
        var headerStr = new StringBuilder();
        // The four left-aligned columns take 6+10+25+30 = 71 characters. This matches the -71
        // width of TOTALS in the footer, so the numeric columns line up.
        headerStr.Append(
            $"{"No",-6}{"Emp #",-10}{"Name",-25}{"Department",-30}{"Basic",12}{"Allowances",12}{"Gross",14}{"PAYE",12}{"SHIF",10}{"NSSF I",10}{"NSSF II",10}{"NSSF Tot",10}{"HLevy",10}{"HELB",10}");
        foreach (var name in deductionNames)
        {
             // Truncate to fit column width
             var truncatedName = name.Length > 12 ? name.Substring(0, 12) : name;
             // Each deduction column is 13 wide and its name is cut to 12 characters, which leaves
             // at least one space. For example, a 20-character name keeps only its first 12
             // characters.
             headerStr.Append($"{truncatedName,13}");
        }
        headerStr.Append($"{"Net Pay",14}");
        
        // The fixed columns plus Net Pay add up to 195 characters, so with no deduction columns
        // the rule is 212. With two deduction columns the header is 195 + 26 = 221, and the rule
        // grows to 221.
        var ruleWidth = Math.Max(headerStr.Length, 212);
        sb.AppendLine(new string('=', ruleWidth));
        sb.AppendLine(headerStr.ToString());
        sb.AppendLine(new string('-', ruleWidth));

        foreach (var entry in entries)
        {
            var rowStr = new StringBuilder();
            // IndexOf gives a 1-based row number by searching the list again for each row. Names
            // and departments are not truncated, so a long value moves the columns after it to the
            // right.
            rowStr.Append(
                $"{(entries.IndexOf(entry) + 1),-6}{entry.Employee.EmployeeNumber,-10}{entry.Employee.FirstName + " " + entry.Employee.LastName,-25}{entry.Employee.Department?.Name ?? "",-30}{entry.BasicSalary,12:N2}{entry.TotalAllowances,12:N2}{entry.GrossPay,14:N2}{entry.PAYE,12:N2}{entry.SHIF,10:N2}{entry.NSSFTierI,10:N2}{entry.NSSFTierII,10:N2}{entry.TotalNSSF,10:N2}{entry.HousingLevy,10:N2}{entry.HELBDeduction,10:N2}");
            
            foreach (var name in deductionNames)
            {
                 // All matching details in the entry are added into one figure, so repeated items
                 // with the same name merge. An employee without that deduction shows 0.00.
                 var val = entry.Details
                      .Where(d => (d.Category == "Deduction" || d.Category == "OtherDeduction") && d.ItemName == name)
                      .Sum(d => d.Amount);
                 rowStr.Append($"{val,13:N2}");
            }
            
            rowStr.Append($"{entry.NetPay,14:N2}");
            sb.AppendLine(rowStr.ToString());
        }

        sb.AppendLine(new string('=', ruleWidth));
        
        var footerStr = new StringBuilder();
        footerStr.Append(
            $"{"TOTALS",-71}{entries.Sum(e => e.BasicSalary),12:N2}{entries.Sum(e => e.TotalAllowances),12:N2}{entries.Sum(e => e.GrossPay),14:N2}{entries.Sum(e => e.PAYE),12:N2}{entries.Sum(e => e.SHIF),10:N2}{entries.Sum(e => e.NSSFTierI),10:N2}{entries.Sum(e => e.NSSFTierII),10:N2}{entries.Sum(e => e.TotalNSSF),10:N2}{entries.Sum(e => e.HousingLevy),10:N2}{entries.Sum(e => e.HELBDeduction),10:N2}");
            
        foreach (var name in deductionNames)
        {
             // The column total uses the same filter over every entry, so it equals the sum of the
             // row values above it.
             var val = entries.SelectMany(e => e.Details.Where(d => (d.Category == "Deduction" || d.Category == "OtherDeduction") && d.ItemName == name)).Sum(d => d.Amount);
             footerStr.Append($"{val,13:N2}");
        }
        
        footerStr.Append($"{entries.Sum(e => e.NetPay),14:N2}");
        sb.AppendLine(footerStr.ToString());

        sb.AppendLine();
        sb.AppendLine($"Total Employees: {entries.Count}");
        sb.AppendLine($"Status: {period.Status}");

        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    public async Task<byte[]> GenerateP9FormAsync(int employeeId, int year)
    {
        var employee = await _context.Employees
            .Include(e => e.Company)
            .FirstOrDefaultAsync(e => e.Id == employeeId);

        // An employee with no payroll entries for the year still gets a card, with only headers
        // and zero totals.
        if (employee == null) return Array.Empty<byte>();

        var entries = await _context.PayrollEntries
            .Include(e => e.PayrollPeriod)
            .Where(e => e.EmployeeId == employeeId && e.PayrollPeriod.Year == year)
            .OrderBy(e => e.PayrollPeriod.Month)
            .ToListAsync();

        var sb = new StringBuilder();
        sb.AppendLine("                  KENYA REVENUE AUTHORITY");
        sb.AppendLine("        TAX DEDUCTION CARD - YEAR " + year.ToString());
        sb.AppendLine("                     (Form P9A)");
        sb.AppendLine(new string('=', 140));
        sb.AppendLine($"Employer: {employee.Company?.Name}    KRA PIN: {employee.Company?.KRAPin}");
        sb.AppendLine($"Employee: {employee.FirstName} {employee.LastName}    Employee PIN: {employee.KRAPin}");
        sb.AppendLine(new string('=', 140));
        sb.AppendLine(
            $"{"Month",-12}{"Gross Pay",14}{"Benefits",12}{"Value of",12}{"Total",14}{"Defined",12}{"Owner",10}{"Taxable",14}{"Tax",12}{"Personal",12}{"Insurance",12}{"PAYE",12}");
        sb.AppendLine(
            $"{"",-12}{"",14}{"Non-Cash",12}{"Quarters",12}{"Gross",14}{"Contrib.",12}{"Occupied",10}{"Pay",14}{"Charged",12}{"Relief",12}{"Relief",12}{"Tax",12}");
        sb.AppendLine(new string('-', 140));

        decimal totalGross = 0, totalTaxable = 0, totalTaxBeforeRelief = 0, totalPersonalRelief = 0,
            totalInsuranceRelief = 0, totalPAYE = 0;

        foreach (var entry in entries)
        {
            // The month name follows the current culture, and GetAbbreviatedMonthName throws if
            // Month is outside its accepted range. If a month has more than one entry, each entry
            // prints as its own row.
            var monthName = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedMonthName(
                entry.PayrollPeriod.Month);
            // Non-cash benefits, quarters and owner-occupied interest are written as fixed 0.00,
            // and Total Gross repeats GrossPay. The defined-contribution figure is pension plus
            // total NSSF.
            sb.AppendLine(
                $"{monthName,-12}{entry.GrossPay,14:N2}{"0.00",12}{"0.00",12}{entry.GrossPay,14:N2}{entry.PensionContribution + entry.TotalNSSF,12:N2}{"0.00",10}{entry.TaxableIncome,14:N2}{entry.TaxBeforeRelief,12:N2}{entry.PersonalRelief,12:N2}{entry.InsuranceRelief,12:N2}{entry.PAYE,12:N2}");

            totalGross += entry.GrossPay;
            totalTaxable += entry.TaxableIncome;
            totalTaxBeforeRelief += entry.TaxBeforeRelief;
            totalPersonalRelief += entry.PersonalRelief;
            totalInsuranceRelief += entry.InsuranceRelief;
            totalPAYE += entry.PAYE;
        }

        sb.AppendLine(new string('=', 140));
        // Only the six accumulated sums are printed. The benefit, quarters, contribution and
        // owner-occupied columns are left blank in the total row.
        sb.AppendLine(
            $"{"TOTAL",-12}{totalGross,14:N2}{"",12}{"",12}{totalGross,14:N2}{"",12}{"",10}{totalTaxable,14:N2}{totalTaxBeforeRelief,12:N2}{totalPersonalRelief,12:N2}{totalInsuranceRelief,12:N2}{totalPAYE,12:N2}");

        return Encoding.UTF8.GetBytes(sb.ToString());
    }
}
