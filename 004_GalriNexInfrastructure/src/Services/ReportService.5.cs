using Microsoft.EntityFrameworkCore;
using GalriNex.Application.DTOs;
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;

namespace GalriNex.Infrastructure.Services;

public partial class ReportService : IReportService
{
    public async Task<byte[]> GenerateYearEndReportAsync(int companyId, int year)
    {
        var company = await _dbFactory.CreateDbContext().Companies.FindAsync(companyId);
        var sb = new System.Text.StringBuilder();
        
        sb.AppendLine("=========================================================");
        // A missing company prints "UNKNOWN COMPANY" instead of throwing.
        sb.AppendLine($"       YEAR-END SUMMARY: {company?.Name.ToUpper() ?? "UNKNOWN COMPANY"}");
        sb.AppendLine($"       CALENDAR YEAR {year}");
        sb.AppendLine("=========================================================");
        sb.AppendLine();

        // Leave Metrics
        await using var dbLeave = _dbFactory.CreateDbContext();
        // Only approved leaves that start within the year are counted, each with its full
        // TotalDays.
        var leaves = await dbLeave.LeaveRecords.Where(l => l.CompanyId == companyId && l.StartDate.Year == year && l.Status == LeaveStatus.Approved).ToListAsync();
        
        sb.AppendLine("[LEAVE UTILIZATION SUMMARY]");
        sb.AppendLine("---------------------------------------------------------");
        sb.AppendLine($"Vacation Leave (VL)   : {leaves.Where(l => l.LeaveType == LeaveType.VacationLeave).Sum(l => l.TotalDays)} days consumed");
        sb.AppendLine($"Sick Leave (SL)       : {leaves.Where(l => l.LeaveType == LeaveType.SickLeave).Sum(l => l.TotalDays)} days consumed");
        sb.AppendLine($"Solo Parent (SP)      : {leaves.Where(l => l.LeaveType == LeaveType.SoloParentLeave).Sum(l => l.TotalDays)} days consumed");
        sb.AppendLine($"Maternity Leave (ML)  : {leaves.Where(l => l.LeaveType == LeaveType.MaternityLeave).Sum(l => l.TotalDays)} days consumed");
        sb.AppendLine($"Paternity Leave (PL)  : {leaves.Where(l => l.LeaveType == LeaveType.PaternityLeave).Sum(l => l.TotalDays)} days consumed");
        sb.AppendLine();

        // Payroll Metrics
        await using var dbPayroll = _dbFactory.CreateDbContext();
        // Only finalized periods with a pay date in the year are summed.
        var payrolls = await dbPayroll.PayrollPeriods.AsNoTracking().Where(p => p.CompanyId == companyId && p.PayDate.Year == year && p.IsFinalized).ToListAsync();
        
        sb.AppendLine("[PAYROLL COMPLIANCE SUMMARY]");
        sb.AppendLine("---------------------------------------------------------");
        sb.AppendLine($"Total Gross Payout    : P {payrolls.Sum(p => p.TotalGross):N2}");
        sb.AppendLine($"Total Net Payout      : P {payrolls.Sum(p => p.TotalNet):N2}");
        sb.AppendLine($"Total SSS Deductions  : P {payrolls.Sum(p => p.TotalSSS):N2}");
        sb.AppendLine($"Total PhilHealth      : P {payrolls.Sum(p => p.TotalPhilHealth):N2}");
        sb.AppendLine($"Total Pag-IBIG        : P {payrolls.Sum(p => p.TotalPagIBIG):N2}");
        sb.AppendLine($"Total Withholding Tax : P {payrolls.Sum(p => p.TotalWithholdingTax):N2}");
        sb.AppendLine();

        return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
    }
    public async Task<byte[]> GeneratePayrollRegisterAsync(int payrollPeriodId)
    {
        await using var db = _dbFactory.CreateDbContext();
        var period = await db.PayrollPeriods
            .Include(p => p.Entries)
            .FirstOrDefaultAsync(p => p.Id == payrollPeriodId);

        // An unknown period id returns an empty byte array instead of a report.
        if (period is null)
            return [];

        // Company is loaded explicitly because only Entries was included in the query.
        // Company.Name is read below.
        await db.Entry(period).Reference(p => p.Company).LoadAsync();

        // Determine unique benefit and otherDeduction item names across all entries
        var benefitNames = new List<string>();
        var otherDeductionNames = new List<string>();

        foreach (var entry in period.Entries)
        {
            foreach (var bName in entry.Details.Where(d => d.Category == "Benefit").Select(d => d.ItemName))
                if (!benefitNames.Contains(bName)) benefitNames.Add(bName);

            foreach (var odName in entry.Details.Where(d => d.Category == "OtherDeduction").Select(d => d.ItemName))
                if (!otherDeductionNames.Contains(odName)) otherDeductionNames.Add(odName);
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"PAYROLL REGISTER - {period.Company.Name}");
        sb.AppendLine($"Period: {period.PayrollNumber}");
        sb.AppendLine($"Range : {period.StartDate:MMM dd, yyyy} - {period.EndDate:MMM dd, yyyy}");
        sb.AppendLine($"Date  : {period.PayDate:MMM dd, yyyy}");
        sb.AppendLine(new string('-', RegisterWidth));

        // Compact entry rows
        const string entryFmt = "{0,-12}{1,-26}{2,8}{3,12}{4,12}{5,12}";
        sb.AppendLine(string.Format(entryFmt, "No.", "Employee", "Gross", "Deductions", "Net", "Taxable"));
        sb.AppendLine(new string('-', RegisterWidth));

        foreach (var e in period.Entries)
        {
            // The "Gross" column prints BasicPay, while the grand totals below add up GrossPay.
            sb.AppendLine(string.Format(entryFmt,
                e.Employee?.EmployeeNumber ?? "",
                e.Employee?.FullName ?? "Unknown",
                e.BasicPay.Gross,
                e.TotalDeductionsAmount,
                e.NetPay.Gross,
                e.TaxableIncome.Gross));

            // Statutory line
            sb.AppendLine(string.Format(entryFmt, "", $"SSS: {e.SSSContribution.Gross:N2}", "", $"PH: {e.PhilHealthContribution.Gross:N2}", $"Pag: {e.PagIBIGContribution.Gross:N2}", $"Tax: {e.WithholdingTax.Gross:N2}"));

            // Detail line 1: Earnings
            string earnStr = $"Earn: {e.ContractualEarnings.Gross:N2}";
            if (e.OvertimePay.Gross > 0) earnStr += $" | OT: {e.OvertimePay.Gross:N2}";
            if (e.LwopDeduction.Gross > 0) earnStr += $" | LWOP: {e.LwopDeduction.Gross:N2}";
            sb.AppendLine(string.Format(entryFmt, "", earnStr, "", "", "", ""));

            // Detail line 2: Benefits (if any)
            if (benefitNames.Count > 0)
            {
                var benefits = new System.Text.StringBuilder("Benef: ");
                foreach (var bName in benefitNames)
                {
                    var amt = e.Details.Where(d => d.Category == "Benefit" && d.ItemName == bName).Sum(d => d.Amount);
                    // Only positive amounts are printed, so an employee without a given benefit
                    // leaves no "name=P0" entry. Amounts use N0, so 1,250.50 prints as 1,251.
                    if (amt > 0) benefits.Append($"{bName}=P{amt:N0} ");
                }
                sb.AppendLine(string.Format(entryFmt, "", benefits.ToString().TrimEnd(), "", "", "", ""));
            }

            // Detail line 3: Other Deductions (if any)
            if (otherDeductionNames.Count > 0)
            {
                var deds = new System.Text.StringBuilder("OthDed: ");
                foreach (var odName in otherDeductionNames)
                {
                    // Item names come only from "OtherDeduction" details, but the amount for each
                    // name also adds any "Deduction" details with the same item name.
                    var amt = e.Details.Where(d => (d.Category == "Deduction" || d.Category == "OtherDeduction") && d.ItemName == odName).Sum(d => d.Amount);
                    if (amt > 0) deds.Append($"{odName}=P{amt:N0} ");
                }
                sb.AppendLine(string.Format(entryFmt, "", deds.ToString().TrimEnd(), "", "", "", ""));
            }

            sb.AppendLine();
        }
        sb.AppendLine(new string('-', RegisterWidth));

        // Aggregate totals for compact 2-column signature block
        decimal totalGross = period.Entries.Sum(e => e.GrossPay.Gross);
        decimal totalDeduction = period.Entries.Sum(e => e.TotalDeductionsAmount);
        decimal totalNet = period.Entries.Sum(e => e.NetPay.Gross);
        decimal totalSSS = period.Entries.Sum(e => e.SSSContribution.Gross);
        decimal totalPH = period.Entries.Sum(e => e.PhilHealthContribution.Gross);
        decimal totalPag = period.Entries.Sum(e => e.PagIBIGContribution.Gross);
        decimal totalTax = period.Entries.Sum(e => e.WithholdingTax.Gross);

        sb.AppendLine("GRAND TOTALS:");
        sb.AppendLine($"Gross Earnings: P {totalGross,12:N2}  |  Total Deductions: P {totalDeduction,12:N2}");
        // Total Statutory is SSS + PhilHealth + Pag-IBIG + withholding tax. For example, 5,000 +
        // 2,500 + 1,000 + 12,000 gives 20,500.00.
        sb.AppendLine($"Net Disbursed : P {totalNet,12:N2}  |  Total Statutory : P {totalSSS + totalPH + totalPag + totalTax,12:N2}");
        sb.AppendLine();
        sb.AppendLine("Prepared By: ___________________  Verified By: ___________________");

        return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Builds a text report comparing two payroll periods. P1 is the base, P2 is the comparison,
    /// and every variance is P2 minus P1. Either period may be missing; a missing period's totals
    /// count as zero rather than stopping the report.
    /// </summary>
    public async Task<byte[]> GeneratePayrollVarianceReportAsync(int payrollPeriodId1, int payrollPeriodId2)
    {
        await using var db = _dbFactory.CreateDbContext();
        var p1 = await db.PayrollPeriods.AsNoTracking().Include(p => p.Entries).ThenInclude(e => e!.Employee).FirstOrDefaultAsync(p => p.Id == payrollPeriodId1);
        var p2 = await db.PayrollPeriods.AsNoTracking().Include(p => p.Entries).ThenInclude(e => e!.Employee).FirstOrDefaultAsync(p => p.Id == payrollPeriodId2);

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("=========================================================");
        sb.AppendLine("           PAYROLL VARIANCE COMPARISON REPORT            ");
        sb.AppendLine("=========================================================");
        sb.AppendLine();
        sb.AppendLine($"Base Period (P1): {p1?.PayrollNumber ?? "Missing"} | Range: {p1?.StartDate:yyyy-MM-dd} to {p1?.EndDate:yyyy-MM-dd}");
        sb.AppendLine($"Comp Period (P2): {p2?.PayrollNumber ?? "Missing"} | Range: {p2?.StartDate:yyyy-MM-dd} to {p2?.EndDate:yyyy-MM-dd}");
        sb.AppendLine();
        sb.AppendLine("[SUMMARY VARIANCES]");
        sb.AppendLine("---------------------------------------------------------");
        sb.AppendLine($"{"Metric",-30}{"P1 (Base)",16}{"P2 (Comp)",16}{"Variance",16}");
        sb.AppendLine(new string('-', RegisterWidth));
        // A local helper so every summary row uses the same column widths. Variance is v2 - v1, so
        // a rise from P1 to P2 shows as positive. For example, 100,000.00 and 112,500.00 give
        // 12,500.00.
        void addRow(string label, decimal v1, decimal v2) => sb.AppendLine($"{label,-30}{v1,16:N2}{v2,16:N2}{(v2 - v1),16:N2}");

        addRow("Total Gross", p1?.TotalGross ?? 0, p2?.TotalGross ?? 0);
        addRow("Total Net", p1?.TotalNet ?? 0, p2?.TotalNet ?? 0);
        addRow("Total SSS", p1?.TotalSSS ?? 0, p2?.TotalSSS ?? 0);
        addRow("Total PhilHealth", p1?.TotalPhilHealth ?? 0, p2?.TotalPhilHealth ?? 0);
        addRow("Total Pag-IBIG", p1?.TotalPagIBIG ?? 0, p2?.TotalPagIBIG ?? 0);
        addRow("Total Withholding Tax", p1?.TotalWithholdingTax ?? 0, p2?.TotalWithholdingTax ?? 0);
        sb.AppendLine();

        sb.AppendLine("[EMPLOYEE INDIVIDUAL VARIANCES]");
        sb.AppendLine(new string('-', RegisterWidth));
        sb.AppendLine($"{"Emp No.",-10}{"Employee Name",-30}{"P1 Gross",12}{"P2 Gross",12}{"Net Diff",14}");
        sb.AppendLine(new string('-', RegisterWidth));

        // Employee ids are gathered from both periods. An employee present in only one period
        // still gets a row, with zero for the absent side.
        var allEmpIds = new List<int?>();
        if (p1 != null) allEmpIds.AddRange(p1.Entries.Select(e => e.EmployeeId));
        if (p2 != null) allEmpIds.AddRange(p2.Entries.Select(e => e.EmployeeId));
        var distinctEmpIds = allEmpIds.Distinct().ToList();

        foreach (var empId in distinctEmpIds)
        {
            var e1 = p1?.Entries.FirstOrDefault(e => e.EmployeeId == empId);
            var e2 = p2?.Entries.FirstOrDefault(e => e.EmployeeId == empId);
            // The name comes from P1's entry first, then P2's. If neither has a loaded employee,
            // it falls back to "Employee #" plus the id.
            var empName = e1?.Employee?.FullName ?? e2?.Employee?.FullName ?? "Employee #" + empId;
            var empNum = e1?.Employee?.EmployeeNumber ?? e2?.Employee?.EmployeeNumber ?? "";
            var v1 = e1?.NetPay.Gross ?? 0;
            var v2 = e2?.NetPay.Gross ?? 0;

            // The two gross columns show GrossPay, but the last column is the change in NetPay,
            // not in gross.
            sb.AppendLine($"{empNum,-10}{empName,-30}{(e1?.GrossPay.Gross ?? 0),12:N2}{(e2?.GrossPay.Gross ?? 0),12:N2}{(v2 - v1),14:N2}");
        }

        return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
    }

    public async Task<byte[]> ExportLeaveLogCsvAsync(int companyId)
    {
        await using var db = _dbFactory.CreateDbContext();
        // Newest log entries come first.
        var logs = await db.LeaveLogs.AsNoTracking()
            .Where(l => l.CompanyId == companyId)
            .OrderByDescending(l => l.Timestamp)
            .ToListAsync();

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Id,EmployeeId,Action,PerformedBy,Remarks,Timestamp");
        foreach (var l in logs)
        {
            // Commas and newlines in remarks become spaces so a remark stays in one CSV field on
            // one line. Quotes are not escaped. EmployeeId is written as 0 when null.
            var remarks = l.Remarks?.Replace(",", " ").Replace("\n", " ") ?? "";
            sb.AppendLine($"{l.Id},{l.EmployeeId ?? 0},\"{l.Action}\",\"{l.PerformedBy}\",\"{remarks}\",{l.Timestamp:yyyy-MM-dd HH:mm:ss}");
        }

        return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
    }
    public async Task<byte[]> GenerateMonthlyLeaveAccrualReportAsync(int companyId, int employeeId, int year, int month)
    {
        await using var db = _dbFactory.CreateDbContext();
        var employee = await db.Employees.Include(e => e.Company).FirstOrDefaultAsync(e => e.Id == employeeId);
        // An unknown employee returns an empty byte array. Balances are filtered by employee and
        // year only, so companyId does not narrow this report.
        if (employee == null) return [];

        var balances = await db.LeaveBalances.Include(b => b.LeaveType)
            .Where(b => b.EmployeeId == employeeId && b.Year == year)
            .ToListAsync();

        // The month runs from day 1 to the day before the next month's first day. For February
        // 2024 that is Feb 1 to Feb 29. An invalid month throws here.
        var startOfMonth = new DateTime(year, month, 1);
        var endOfMonth = startOfMonth.AddMonths(1).AddDays(-1);

        // Takes leaves that overlap the month, not only those starting in it: start on or before
        // the last day, and end on or after the first. Pending leaves are included along with
        // approved ones.
        var usedLeaves = await db.LeaveRecords.AsNoTracking()
            .Where(l => l.EmployeeId == employeeId && l.StartDate <= endOfMonth && l.EndDate >= startOfMonth &&
                        (l.Status == LeaveStatus.Approved || l.Status == LeaveStatus.Pending))
            .ToListAsync();

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("=========================================================");
        sb.AppendLine($"      MONTHLY LEAVE ACCRUAL STATEMENT: {startOfMonth:MMMM yyyy}     ");
        sb.AppendLine("=========================================================");
        sb.AppendLine();
        sb.AppendLine($"Employee No.   : {employee.EmployeeNumber}");
        sb.AppendLine($"Employee Name  : {employee.FullName}");
        sb.AppendLine($"Department     : {employee.Department ?? "—"}");
        sb.AppendLine($"Position       : {employee.Position?.Title ?? "—"}");
        sb.AppendLine();
        sb.AppendLine("[YTD YEARLY BALANCE SUMMARY]");
        sb.AppendLine("---------------------------------------------------------");
        sb.AppendLine($"{"Leave Type",-30}{"Provisioned",12}{"Used",12}{"Pending",12}{"Remaining",12}");
        sb.AppendLine(new string('-', RegisterWidth));

        foreach (var b in balances.OrderBy(b => b.LeaveType?.Code))
        {
            sb.AppendLine($"{b.LeaveType?.Code + " (" + b.LeaveType?.Name + ")",-30}{b.TotalProvisioned,12:N1}{b.UsedDays,12:N1}{b.PendingDays,12:N1}{b.RemainingDays,12:N1}");
        }

        sb.AppendLine();
        sb.AppendLine($"[ACTIVITY DURING {startOfMonth:MMMM yyyy}]");
        sb.AppendLine("---------------------------------------------------------");

        if (usedLeaves.Count == 0)
        {
            sb.AppendLine("No leave activities recorded for this month.");
        }
        else
        {
            sb.AppendLine($"{"Ticket",-14}{"Dates",-24}{"Type",-12}{"Days",8}{"Status",-12}");
            sb.AppendLine(new string('-', RegisterWidth));
            foreach (var l in usedLeaves)
            {
                // A single-day leave shows one date. Longer leaves show "start - end".
                var dates = l.StartDate.Date == l.EndDate.Date ? $"{l.StartDate:MMM dd}" : $"{l.StartDate:MMM dd} - {l.EndDate:MMM dd}";
                sb.AppendLine($"{l.Ticket,-14}{dates,-24}{l.LeaveType,-12}{l.TotalDays,8}{l.Status,-12}");
            }
        }

        sb.AppendLine();
        sb.AppendLine("Signature: ___________________  Date: ___________________");

        return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
    }

    public async Task<byte[]> GenerateGovernmentContributionsAsync(int companyId, GovernmentContributionsReportQuery query)
    {
        await using var db = _dbFactory.CreateDbContext();
        var period = await db.PayrollPeriods.AsNoTracking().Include(p => p.Entries)
            .FirstOrDefaultAsync(p => p.Id == query.PayrollPeriodId);
        if (period == null) return [];

        // Entries are filtered by companyId. The period itself is looked up by id alone.
        var entries = period.Entries.Where(e => e.CompanyId == companyId).ToList();
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("=========================================================");
        sb.AppendLine($"      GOVERNMENT CONTRIBUTIONS REPORT (BIR/SSS)     ");
        sb.AppendLine("=========================================================");
        sb.AppendLine($"Period: {period.PayrollNumber} | Range: {period.StartDate:yyyy-MM-dd} to {period.EndDate:yyyy-MM-dd}");
        sb.AppendLine();
        sb.AppendLine("[CONTRIBUTION REMITTANCE SUMMARY]");
        sb.AppendLine($"{"Agency / Compiled Entry",-40}{"Employee Share",16}{"Employer Share",16}{"Total Compiled",16}");
        sb.AppendLine(new string('-', RegisterWidth));

        // The last column is employee share plus employer share. For example, 4,500.00 + 9,000.00
        // gives 13,500.00.
        void writeRow(string label, decimal v1, decimal v2) => sb.AppendLine($"{label,-40}{v1,16:N2}{v2,16:N2}{(v1 + v2),16:N2}");

        writeRow("Social Security System (SSS)", entries.Sum(e => e.SSSContribution.Employee), entries.Sum(e => e.SSSContribution.Employer));
        writeRow("PhilHealth Corporation", entries.Sum(e => e.PhilHealthContribution.Employee), entries.Sum(e => e.PhilHealthContribution.Employer));
        writeRow("Pag-IBIG Fund (HDMF)", entries.Sum(e => e.PagIBIGContribution.Employee), entries.Sum(e => e.PagIBIGContribution.Employer));
        writeRow("Bureau of Internal Revenue (BIR WTAX)", entries.Sum(e => e.WithholdingTax.Employee), entries.Sum(e => e.WithholdingTax.Employer));

        sb.AppendLine();
        return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
    }

    public async Task<byte[]> GenerateAttritionRateReportAsync(int companyId, int year)
    {
        await using var db = _dbFactory.CreateDbContext();
        var employees = await db.Employees.AsNoTracking().Where(e => e.CompanyId == companyId).ToListAsync();
        var totalCount = employees.Count;
        // A company with no employees returns a one-line message instead of a report.
        if (totalCount == 0) return System.Text.Encoding.UTF8.GetBytes("No employees found.");

        // Counts employees hired before the given year, plus those with no hire date. The rate
        // divides that count by all employees of the company.
        var attritionCount = employees.Count(e => !e.DateHired.HasValue || e.DateHired.Value.Year < year);
        var newHiresCount = employees.Count(e => e.DateHired.HasValue && e.DateHired.Value.Year == year);

        // totalCount is above zero at this point because of the early return, so the division is
        // valid. For example, 30 of 120 gives 25.00%.
        decimal attritionRate = (attritionCount * 100.0m) / totalCount;
        decimal newHireRate = (newHiresCount * 100.0m) / totalCount;

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("=========================================================");
        sb.AppendLine($"      HR KPI: ATTRITION & TURNOVER RATES     ");
        sb.AppendLine("=========================================================");
        sb.AppendLine($"Year Context     : Calendar Year {year}");
        sb.AppendLine($"Total Employees  : {totalCount}");
        sb.AppendLine($"New Hires        : {newHiresCount}");
        sb.AppendLine($"Attrition/Veterans: {attritionCount}");
        sb.AppendLine();
        sb.AppendLine($"Attrition Rate (retention base) : {attritionRate:N2}%");
        sb.AppendLine($"New Hire Rate                  : {newHireRate:N2}%");
        sb.AppendLine();

        return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
    }

    public async Task<byte[]> GenerateAbsenceAndTardinessReportAsync(int companyId, int year, int month)
    {
        await using var db = _dbFactory.CreateDbContext();
        var start = new DateTime(year, month, 1);
        // The month spans day 1 through its last day at midnight. The Date values compared here
        // include that whole final day only if they have no time part.
        var end = start.AddMonths(1).AddDays(-1);

        var attendances = await db.Attendance.AsNoTracking()
            .Where(a => a.CompanyId == companyId && !a.IsDeleted && a.Date >= start && a.Date <= end &&
                        (a.Status == AttendanceStatus.Absent || a.Status == AttendanceStatus.Late || a.Status == AttendanceStatus.HalfDay))
            .GroupBy(a => a.EmployeeId)
            .ToListAsync();

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("=========================================================");
        sb.AppendLine($"      ATTENDANCE SUMMARY: ABSENCE & TARDINESS     ");
        sb.AppendLine("=========================================================");
        sb.AppendLine($"Monthly Context : {start:MMMM yyyy}");
        sb.AppendLine();
        sb.AppendLine($"{"Emp No.",-12}{"Absents",10}{"Lates",10}{"HalfDays",10}{"Total Incidents",16}");
        sb.AppendLine(new string('-', RegisterWidth));

        var employeeIds = attendances.Select(g => g.Key).ToList();
        var employees = await db.Employees.AsNoTracking()
            .Where(e => employeeIds.Contains(e.Id))
            .ToDictionaryAsync(e => e.Id, e => e.EmployeeNumber);

        // Employees with the most incidents come first. Grouping is done in the database query,
        // and only Absent, Late and HalfDay rows reach this point.
        foreach (var emp in attendances.OrderByDescending(g => g.Count()))
        {
            // An employee id with no matching employee record prints a blank employee number.
            var empNum = employees.GetValueOrDefault(emp.Key, "");
            var absents = emp.Count(a => a.Status == AttendanceStatus.Absent);
            var lates = emp.Count(a => a.Status == AttendanceStatus.Late);
            var halfDays = emp.Count(a => a.Status == AttendanceStatus.HalfDay);

            // Rows with all three counts at zero are skipped.
            if (absents == 0 && lates == 0 && halfDays == 0) continue;

            sb.AppendLine($"{empNum,-12}{absents,10}{lates,10}{halfDays,10}{(absents + lates + halfDays),16}");
        }
        sb.AppendLine();

        return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
    }

    public async Task<byte[]> GenerateLeaveUsageReportAsync(int companyId, int year)
    {
        await using var db = _dbFactory.CreateDbContext();

        // Leave records are matched by start year, so a leave that crosses into the next year
        // counts entirely in its start year. The LWOP records loaded below are not used in this
        // report.
        var leaveRecords = await db.LeaveRecords
            .Where(l => l.CompanyId == companyId && l.StartDate.Year == year)
            .ToListAsync();

        var lwopRecords = await db.LeaveWithoutPay
            .Where(l => l.CompanyId == companyId && l.DateStart.Year == year)
            .ToListAsync();

        var employees = await db.Employees
            .Where(e => e.CompanyId == companyId)
            .ToListAsync();

        var employeeLookup = employees.ToDictionary(e => e.Id);
        var sb = new System.Text.StringBuilder();

        sb.AppendLine("================================================================");
        sb.AppendLine("       LEAVE USAGE REPORT - EMPLOYEE BREAKDOWN");
        sb.AppendLine($"       Year: {year}");
        sb.AppendLine("================================================================");
        sb.AppendLine();

        // Pending leaves count toward usage along with approved ones, despite the variable name
        // approvedLeaves.
        var effectiveStatuses = new[] { LeaveStatus.Approved, LeaveStatus.Pending };
        var approvedLeaves = leaveRecords.Where(l => effectiveStatuses.Contains(l.Status)).ToList();
        // Employees are ordered by employee number. Ids with no matching employee sort first with
        // an empty number.
        var groupedByEmployee = approvedLeaves.GroupBy(l => l.EmployeeId).OrderBy(g => employeeLookup.GetValueOrDefault(g.Key)?.EmployeeNumber ?? "");

        sb.AppendLine("BY EMPLOYEE:");
        sb.AppendLine("---------------------------------------------------------");
        sb.AppendLine($"{"Emp No.",-12}{"VL",10}{"SL",10}{"SPL",10}{"ML",10}{"PL",10}{"Total",12}");
        sb.AppendLine(new string('-', RegisterWidth));

        foreach (var group in groupedByEmployee)
        {
            var empNum = employeeLookup.GetValueOrDefault(group.Key)?.EmployeeNumber ?? "";
            var vacationLeaveDays = group.Where(l => l.LeaveType == LeaveType.VacationLeave).Sum(l => l.TotalDays);
            var sickLeaveDays = group.Where(l => l.LeaveType == LeaveType.SickLeave).Sum(l => l.TotalDays);
            var soloParentLeaveDays = group.Where(l => l.LeaveType == LeaveType.SoloParentLeave).Sum(l => l.TotalDays);
            var maternityLeaveDays = group.Where(l => l.LeaveType == LeaveType.MaternityLeave).Sum(l => l.TotalDays);
            var paternityLeaveDays = group.Where(l => l.LeaveType == LeaveType.PaternityLeave).Sum(l => l.TotalDays);
            var totalDays = group.Sum(l => l.TotalDays);

            sb.AppendLine($"{empNum,-12}{vacationLeaveDays,10}{sickLeaveDays,10}{soloParentLeaveDays,10}{maternityLeaveDays,10}{paternityLeaveDays,10}{totalDays,12}");
        }
        sb.AppendLine();

        var employeeIdsWhoHadLeaves = groupedByEmployee.Select(g => g.Key).ToHashSet();
        // Lists employees of the company with no approved or pending leave starting in the year.
        var employeesNoLeaves = employees.Where(e => !employeeIdsWhoHadLeaves.Contains(e.Id)).ToList();

        if (employeesNoLeaves.Any())
        {
            sb.AppendLine($"NO LEAVES: {employeesNoLeaves.Count} employees did not use any leave credits");
            sb.AppendLine("---------------------------------------------------------");
            // Shows at most five employee numbers, then a count of the rest. For example, 8
            // employees print 5 numbers and "… and 3 more".
            var sample = employeesNoLeaves.Take(5).Select(e => e.EmployeeNumber).ToList();
            if (employeesNoLeaves.Count > 5) sample.Add($"… and {employeesNoLeaves.Count - 5} more");
            sb.AppendLine($"  {string.Join(", ", sample ?? Enumerable.Empty<string>())}");
            sb.AppendLine();
        }

        sb.AppendLine("BY LEAVE TYPE:");
        sb.AppendLine("---------------------------------------------------------");
        var leaveTypes = new[] { LeaveType.VacationLeave, LeaveType.SickLeave, LeaveType.SoloParentLeave, LeaveType.MaternityLeave, LeaveType.PaternityLeave };
        sb.AppendLine($"{"Leave Type",-30}{"Records",10}{"Total Days",12}{"Avg Dur/Emp",14}");
        sb.AppendLine(new string('-', RegisterWidth));

        for (int i = 0; i < leaveTypes.Length; i++)
        {
            var lt = leaveTypes[i];
            var records = approvedLeaves.Where(l => l.LeaveType == lt).ToList();
            var recordCount = records.Count;
            var totalDays = records.Sum(l => l.TotalDays);
            // Average days per record for each leave type. The average is zero when there are no
            // records, which avoids dividing by zero.
            var avgDays = recordCount > 0 ? totalDays / recordCount : 0;
            sb.AppendLine($"{lt,-30}{recordCount,10}{totalDays,12}{avgDays,14}");
        }
        sb.AppendLine();

        sb.AppendLine($"GRAND TOTAL: {approvedLeaves.Sum(l => l.TotalDays)} days used across {approvedLeaves.Count} leave records");
        sb.AppendLine();

        return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
    }
}
