/*
 * Builds four payroll reports as UTF-8 byte arrays. The bank file is CSV, and the department,
 * headcount and loan reports are fixed-width text. Each method loads its rows with Entity
 * Framework Core, filters them by payroll period or company, and groups or sorts them in memory.
 * It then writes lines into a StringBuilder and encodes the result. The payroll register produces
 * no output of its own and returns the summary report's bytes unchanged.
 */
using Microsoft.EntityFrameworkCore;
using GalriNex.Application.Interfaces;
using GalriNex.Infrastructure.Data;
using System.Globalization;
using System.Text;

namespace GalriNex.Infrastructure.Services;

public partial class ReportService : IReportService
{
    /// <summary>
    /// Bank File CSV — one row per employee with bank account, net pay
    /// </summary>
    public async Task<byte[]> GenerateBankFileCsvAsync(int payrollPeriodId)
    {
        var period = await _context.PayrollPeriods
            .Include(p => p.Company)
            .FirstOrDefaultAsync(p => p.Id == payrollPeriodId);

        // An unknown period gives a zero-length array, not an exception, so callers receive an
        // empty file.
        if (period == null) return Array.Empty<byte>();

        // Only employees paid by bank transfer appear, sorted by employee number. Employees paid
        // any other way are left out of the file entirely.
        var entries = await _context.PayrollEntries
            .Include(e => e.Employee)
            .Where(e => e.PayrollPeriodId == payrollPeriodId && e.Employee.PaymentMethod == Domain.Enums.PaymentMethod.BankTransfer)
            .OrderBy(e => e.Employee.EmployeeNumber)
            .ToListAsync();

        var sb = new StringBuilder();
        // The six header names match the six fields written per row, so the column count is fixed.
        sb.AppendLine("Bank Code,Branch Code,Account Number,Employee Name,Amount,Reference");

        foreach (var entry in entries)
        {
            var emp = entry.Employee;
            // A field holding a comma, quote or line break is quoted, and the amount always has a
            // '.' decimal point. The reference has the form SAL-YYYYMM-number, e.g. year 2024,
            // month 3, employee E042 gives SAL-202403-E042.
            sb.AppendLine($"{Csv(emp.BankCode)},{Csv(emp.BranchCode)},{Csv(emp.BankAccountNumber)},{Csv($"{emp.FirstName} {emp.LastName}")},{entry.NetPay.ToString("F2", CultureInfo.InvariantCulture)},{Csv($"SAL-{period.Year}{period.Month:D2}-{emp.EmployeeNumber}")}");
        }

        // Quotes a field only when it needs quoting and doubles any inner quotes. For example,
        // O"Brien, Ann becomes "O""Brien, Ann", and Nairobi passes through unchanged. A null field
        // stays null, which the interpolation writes as an empty field.
        static string? Csv(string? field) =>
            field != null && field.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? $"\"{field.Replace("\"", "\"\"")}\"" : field;

        // GetBytes writes no byte-order mark, so the file begins directly with the header text.
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Payroll Register — produced by the payroll summary generator
    /// </summary>
    public async Task<byte[]> GeneratePayrollRegisterAsync(int payrollPeriodId)
    {
        // The register and the payroll summary share one output, so changing one changes both.
        return await GeneratePayrollSummaryAsync(payrollPeriodId);
    }

    /// <summary>
    /// Department Payroll Summary — cost per department
    /// </summary>
    public async Task<byte[]> GenerateDepartmentSummaryAsync(int payrollPeriodId)
    {
        var period = await _context.PayrollPeriods
            .Include(p => p.Company)
            .FirstOrDefaultAsync(p => p.Id == payrollPeriodId);

        if (period == null) return Array.Empty<byte>();

        // Details are loaded so the per-item deduction columns can be built. Department is loaded
        // so that entries can be grouped by department name.
        var entries = await _context.PayrollEntries
            .Include(e => e.Employee)
                .ThenInclude(emp => emp.Department)
            .Include(e => e.Details)
            .Where(e => e.PayrollPeriodId == payrollPeriodId)
            .ToListAsync();

        // Get deduction names for column headers
        var deductionNames = entries
            .SelectMany(e => e.Details.Where(d => d.Category == "Deduction" || d.Category == "OtherDeduction"))
            .Select(d => d.ItemName)
            .Distinct()
            .OrderBy(n => n)
            .ToList();

        // Employees with no department are grouped under "Unassigned". A real department with that
        // name would merge into the same row.
        var departments = entries
            .GroupBy(e => e.Employee.Department?.Name ?? "Unassigned")
            .OrderBy(d => d.Key);

        var sb = new StringBuilder();
        sb.AppendLine($"DEPARTMENT PAYROLL SUMMARY - {period.PeriodName}");
        sb.AppendLine($"Company: {period.Company?.Name}");

        // Build header
        var headerLine = new StringBuilder();
        headerLine.Append($"{"Department",-25}{"Employees",10}{"Gross Pay",16}{"PAYE",14}{"SHIF",12}{"NSSF I",10}{"NSSF II",10}{"NSSF Tot",10}{"Housing",12}{"HELB",10}");
        foreach (var name in deductionNames)
        {
            // Long item names are cut to 12 characters. The column is 13 wide, so at least one
            // space always separates the right-aligned headers.
            var colName = name.Length > 12 ? name.Substring(0, 12) : name;
            headerLine.Append($"{colName,13}");
        }
        headerLine.Append($"{"Net Pay",16}");

        // The fixed columns total 129 characters, and Net Pay adds 16 for 145. The rule is
        // therefore 145 wide with no deduction items, and each item adds 13, so two items give
        // 171.
        sb.AppendLine(new string('=', Math.Max(headerLine.Length, 145)));
        sb.AppendLine(headerLine.ToString());
        sb.AppendLine(new string('-', Math.Max(headerLine.Length, 145)));

        foreach (var dept in departments.OrderBy(d => d.Key))
        {
            var deptEntries = dept.ToList();
            var line = new StringBuilder();
            // N2 uses the current culture, so under en-US a value of 1234.5 prints as 1,234.50. A
            // value wider than its column pushes every later column right.
            line.Append($"{dept.Key,-25}{deptEntries.Count,10}{deptEntries.Sum(e => e.GrossPay),16:N2}{deptEntries.Sum(e => e.PAYE),14:N2}{deptEntries.Sum(e => e.SHIF),12:N2}{deptEntries.Sum(e => e.NSSFTierI),10:N2}{deptEntries.Sum(e => e.NSSFTierII),10:N2}{deptEntries.Sum(e => e.TotalNSSF),10:N2}{deptEntries.Sum(e => e.HousingLevy),12:N2}{deptEntries.Sum(e => e.HELBDeduction),10:N2}");

            // Per-deduction amounts
            foreach (var name in deductionNames)
            {
                // A deduction item that no employee in this department has sums to zero and prints
                // 0.00. This keeps every row the same width as the header.
                var amount = deptEntries.SelectMany(e => e.Details.Where(d => (d.Category == "Deduction" || d.Category == "OtherDeduction") && d.ItemName == name)).Sum(d => d.Amount);
                line.Append($"{amount,13:N2}");
            }

            line.Append($"{deptEntries.Sum(e => e.NetPay),16:N2}");
            sb.AppendLine(line.ToString());
        }

        // Grand total
        sb.AppendLine(new string('=', Math.Max(headerLine.Length, 145)));
        var totalLine = new StringBuilder();
        // Totals are summed again over all entries rather than added up from the department rows.
        // The widths match the rows, so each total sits under its column.
        totalLine.Append($"{"GRAND TOTAL",-25}{entries.Count,10}{entries.Sum(e => e.GrossPay),16:N2}{entries.Sum(e => e.PAYE),14:N2}{entries.Sum(e => e.SHIF),12:N2}{entries.Sum(e => e.NSSFTierI),10:N2}{entries.Sum(e => e.NSSFTierII),10:N2}{entries.Sum(e => e.TotalNSSF),10:N2}{entries.Sum(e => e.HousingLevy),12:N2}{entries.Sum(e => e.HELBDeduction),10:N2}");
        foreach (var name in deductionNames)
        {
            var amount = entries.SelectMany(e => e.Details.Where(d => (d.Category == "Deduction" || d.Category == "OtherDeduction") && d.ItemName == name)).Sum(d => d.Amount);
            totalLine.Append($"{amount,13:N2}");
        }
        totalLine.Append($"{entries.Sum(e => e.NetPay),16:N2}");
        sb.AppendLine(totalLine.ToString());

        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Headcount Report — employees by department
    /// </summary>
    public async Task<byte[]> GenerateHeadcountReportAsync(int companyId)
    {
        // Employees of every status are loaded. The per-status counts are taken in memory after
        // grouping.
        var employees = await _context.Employees
            .Include(e => e.Department)
            .Where(e => e.CompanyId == companyId)
            .ToListAsync();

        var sb = new StringBuilder();
        sb.AppendLine($"HEADCOUNT REPORT");
        sb.AppendLine(new string('=', 80));
        sb.AppendLine($"{"Department",-25}{"Active",10}{"On Leave",10}{"Probation",10}{"Terminated",12}{"Total",8}");
        sb.AppendLine(new string('-', 80));

        foreach (var dept in employees.GroupBy(e => e.Department?.Name ?? "Unassigned").OrderBy(d => d.Key))
        {
            var deptEmps = dept.ToList();
            // Total is the group's full count, not the sum of the four status columns.
            sb.AppendLine($"{dept.Key,-25}{deptEmps.Count(e => e.EmploymentStatus == Domain.Enums.EmploymentStatus.Active),10}{deptEmps.Count(e => e.EmploymentStatus == Domain.Enums.EmploymentStatus.OnLeave),10}{deptEmps.Count(e => e.EmploymentStatus == Domain.Enums.EmploymentStatus.OnProbation),10}{deptEmps.Count(e => e.EmploymentStatus == Domain.Enums.EmploymentStatus.Terminated),12}{deptEmps.Count,8}");
        }

        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Loan Report — all active loans with balances
    /// </summary>
    public async Task<byte[]> GenerateLoanReportAsync(int companyId)
    {
        // Only loans flagged IsActive are listed. The Status column still prints each loan's own
        // status value.
        var loans = await _context.Loans
            .Include(l => l.Employee)
            .Where(l => l.Employee.CompanyId == companyId && l.IsActive)
            .OrderBy(l => l.Employee.EmployeeNumber)
            .ToListAsync();

        var sb = new StringBuilder();
        sb.AppendLine($"LOAN REPORT");
        sb.AppendLine(new string('=', 130));
        sb.AppendLine($"{"Emp #",-10}{"Name",-25}{"Loan Type",-15}{"Principal",14}{"Monthly",12}{"Repaid",14}{"Balance",14}{"Status",-12}");
        sb.AppendLine(new string('-', 130));

        foreach (var loan in loans)
        {
            sb.AppendLine($"{loan.Employee.EmployeeNumber,-10}{loan.Employee.FirstName + " " + loan.Employee.LastName,-25}{loan.LoanType,-15}{loan.PrincipalAmount,14:N2}{loan.MonthlyRepayment,12:N2}{loan.TotalRepaid,14:N2}{loan.OutstandingBalance,14:N2}{loan.Status,-12}");
        }

        sb.AppendLine(new string('=', 130));
        // The left-aligned width of 50 spans the Emp #, Name and Loan Type columns (10 + 25 + 15).
        // This makes the four sums line up under Principal, Monthly, Repaid and Balance.
        sb.AppendLine($"{"TOTAL",-50}{loans.Sum(l => l.PrincipalAmount),14:N2}{loans.Sum(l => l.MonthlyRepayment),12:N2}{loans.Sum(l => l.TotalRepaid),14:N2}{loans.Sum(l => l.OutstandingBalance),14:N2}");

        return Encoding.UTF8.GetBytes(sb.ToString());
    }
}
