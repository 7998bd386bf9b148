/*
 * Builds a fixed-width plain-text leave report for one company and year and returns it as UTF-8
 * bytes. It loads that year's leave records with their employees and that year's balance rows
 * once. It then writes every section from those two in-memory lists: employee day totals by type,
 * balances, day sums by type and status, and a per-employee listing, followed by footer counts.
 * Approved and Corrected records are treated as effective, and only they feed Section 1, Section 2
 * and the Section 4 subtotals. The employee lookup built for Section 1 is reused to order and name
 * employees in Section 4.
 */
namespace GalriNex.Infrastructure.Services;

using Microsoft.EntityFrameworkCore;
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;
using GalriNex.Infrastructure.Data;
using System.Text;

public partial class ReportService : IReportService
{
    public async Task<byte[]> GenerateLeaveReportAsync(int companyId, int year)
    {
        // FindAsync yields null for an unknown id; the header then prints an empty company name
        // and the report is still produced.
        var company = await _context.Companies.FindAsync(companyId);

        // Records are chosen by the year of StartDate, so a leave begun in the prior year is left
        // out entirely, while one starting this year counts in full even if it ends next year.
        var records = await _context.LeaveRecords
            .Include(l => l.Employee)
            .Where(l => l.Employee.CompanyId == companyId && l.StartDate.Year == year)
            .OrderBy(l => l.Employee.EmployeeNumber)
            .ThenBy(l => l.StartDate)
            .ToListAsync();

        // Balances are matched on their own Year field, independently of which records were
        // loaded.
        var balances = await _context.LeaveBalances
            .Include(b => b.Employee)
            .Where(b => b.Employee.CompanyId == companyId && b.Year == year)
            .ToListAsync();

        var sb = new StringBuilder();
        // The 140-character rules are shared by all four sections.
        var line = new string('=', 140);
        var dash = new string('-', 140);

        sb.AppendLine($"LEAVE REPORT — {year}");
        sb.AppendLine($"Company: {company?.Name ?? ""}");
        sb.AppendLine($"Generated: {DateTime.Now:dd/MM/yyyy HH:mm}");
        sb.AppendLine();

        // Approved + Corrected records feed the leave-days totals below.
        var effectiveStatuses = new[] { LeaveStatus.Approved, LeaveStatus.Corrected };
        var leaveTypes = new[]
        {
            LeaveType.Annual, LeaveType.Sick, LeaveType.Maternity, LeaveType.Paternity,
            LeaveType.Compassionate, LeaveType.Study, LeaveType.Unpaid,
            LeaveType.Absence, LeaveType.Other
        };

        // ════════════════════════════════════════════════════════════════════
        // SECTION 1: Leave days summary by employee + type
        // ════════════════════════════════════════════════════════════════════
        var effective = records.Where(l => effectiveStatuses.Contains(l.Status)).ToList();

        sb.AppendLine("SECTION 1: EMPLOYEE LEAVE DAYS SUMMARY  (Approved / Corrected records only)");
        sb.AppendLine(line);

        var header = $"{"Emp #",-10}{"Name",-22}"
            + $"{"Annual",8}{"Sick",8}{"Matern",8}{"Patern",8}{"Compas",8}{"Study",8}{"Unpaid",8}{"Absent",8}{"Other",8}{"TOTAL",8}";
        sb.AppendLine(header);
        sb.AppendLine(dash);

        // An employee gets a Section 1 row if they have an effective record or a balance row.
        // Someone with only pending leave and no balance gets no row, while someone with a balance
        // but no effective leave gets all dashes and a total of 0.
        var empIds = effective.GroupBy(l => l.EmployeeId).Select(g => g.Key)
            .Union(balances.Select(b => b.EmployeeId))
            .Distinct().ToList();

        // Built from all records, not only effective ones, so Section 4 can name employees whose
        // only records are pending, rejected or cancelled; the first Employee instance per Id is
        // kept.
        var employeeLookup = records
            .Select(l => l.Employee)
            .Union(balances.Select(b => b.Employee))
            .Where(e => e != null)
            .GroupBy(e => e!.Id)
            .ToDictionary(g => g.Key, g => g.First()!);

        var totalsByType = new int[leaveTypes.Length];

        // Ids missing from the lookup get a null sort key and are then skipped by the check below.
        foreach (var empId in empIds.OrderBy(id => employeeLookup.GetValueOrDefault(id)?.EmployeeNumber))
        {
            if (!employeeLookup.TryGetValue(empId, out var emp))
                continue;

            var empRecords = effective.Where(l => l.EmployeeId == empId).ToList();
            int rowTotal = 0;
            var rowDays = new int[leaveTypes.Length];

            for (int i = 0; i < leaveTypes.Length; i++)
            {
                rowDays[i] = empRecords
                    .Where(l => l.LeaveType == leaveTypes[i] && effectiveStatuses.Contains(l.Status))
                    .Sum(l => l.TotalDays);
                // Each cell feeds both totals: 5 annual plus 2 sick days give a row total of 7 and
                // add 5 and 2 to the Annual and Sick column totals.
                totalsByType[i] += rowDays[i];
                rowTotal += rowDays[i];
            }

            sb.Append($"{emp.EmployeeNumber,-10}{emp.FirstName + " " + emp.LastName,-22}");
            for (int i = 0; i < rowDays.Length; i++)
                sb.Append(rowDays[i] > 0 ? $"{rowDays[i],8}" : $"{"—",8}");
            sb.AppendLine($"{rowTotal,8}");
        }

        sb.AppendLine(dash);
        // Width 32 is the Emp # (10) plus Name (22) widths, so the totals line up under the type
        // columns.
        sb.Append($"{"TOTAL",-32}");
        int grandTotal = 0;
        for (int i = 0; i < totalsByType.Length; i++)
        {
            sb.Append(totalsByType[i] > 0 ? $"{totalsByType[i],8}" : $"{"—",8}");
            grandTotal += totalsByType[i];
        }
        sb.AppendLine($"{grandTotal,8}");
        sb.AppendLine();

        // ════════════════════════════════════════════════════════════════════
        // SECTION 2: Leave balance summary
        // ════════════════════════════════════════════════════════════════════
        if (balances.Count > 0)
        {
            sb.AppendLine("SECTION 2: LEAVE BALANCE SUMMARY");
            sb.AppendLine(line);
            sb.AppendLine($"{"Emp #",-10}{"Name",-22}"
                + $"{"Annual",10}{"Carry-Fwd",10}{"Accrued",10}{"Used",8}{"Balance",10}  "
                + $"{"Sick Bal",10}{"Mat Bal",10}{"Pat Bal",10}{"Comp Bal",10}");
            sb.AppendLine(dash);

            foreach (var bal in balances.OrderBy(b => b.Employee.EmployeeNumber))
            {
                // Left as a deferred query, so each Sum below filters the effective list again.
                var empRecords = effective.Where(l => l.EmployeeId == bal.EmployeeId);

                var annualUsed = empRecords.Where(l => l.LeaveType == LeaveType.Annual).Sum(l => l.TotalDays);
                var sickUsed = empRecords.Where(l => l.LeaveType == LeaveType.Sick).Sum(l => l.TotalDays);
                var matUsed = empRecords.Where(l => l.LeaveType == LeaveType.Maternity).Sum(l => l.TotalDays);
                var patUsed = empRecords.Where(l => l.LeaveType == LeaveType.Paternity).Sum(l => l.TotalDays);
                var compUsed = empRecords.Where(l => l.LeaveType == LeaveType.Compassionate).Sum(l => l.TotalDays);

                // Annual balance uses accrued days, not the printed entitlement: 15 accrued + 3
                // carried forward − 5 used gives 13.0.
                var annualBal = bal.AnnualAccrued + bal.EffectiveCarryForward - annualUsed;
                // Full-pay and half-pay sick entitlements are combined before all sick days used
                // are subtracted.
                var sickBal = bal.SickFullPayEntitlement + bal.SickHalfPayEntitlement - sickUsed;
                var compBal = bal.CompassionateEntitlement - compUsed;
                // Maternity shows for any gender other than Male, and paternity for any other than
                // Female. These cells are built as padded strings so a dash keeps the 10-character
                // column.
                var matBal = bal.Employee.Gender != Gender.Male ? $"{bal.MaternityEntitlement - matUsed,10:N1}" : $"{"—",10}";
                var patBal = bal.Employee.Gender != Gender.Female ? $"{bal.PaternityEntitlement - patUsed,10:N1}" : $"{"—",10}";

                sb.AppendLine($"{bal.Employee.EmployeeNumber,-10}{bal.Employee.FirstName + " " + bal.Employee.LastName,-22}"
                    + $"{bal.AnnualEntitlement,10:N1}{bal.EffectiveCarryForward,10:N1}{bal.AnnualAccrued,10:N1}{annualUsed,8:N1}{annualBal,10:N1}  "
                    + $"{sickBal,10:N1}{matBal}{patBal}{compBal,10:N1}");
            }
            sb.AppendLine();
        }

        // ════════════════════════════════════════════════════════════════════
        // SECTION 3: Records by status
        // ════════════════════════════════════════════════════════════════════
        sb.AppendLine("SECTION 3: RECORDS BY STATUS");
        sb.AppendLine(line);

        // This order sets the column order. The final total cells sum every record, so they also
        // include statuses not listed here.
        var statuses = new[] { LeaveStatus.Approved, LeaveStatus.Corrected, LeaveStatus.Pending, LeaveStatus.Rejected, LeaveStatus.Cancelled };
        sb.Append($"{"Leave Type",-18}");
        foreach (var s in statuses)
            sb.Append($"{s,12}");
        sb.AppendLine($"{"Total Recs",12}");
        sb.AppendLine(dash);

        foreach (var lt in leaveTypes)
        {
            var typeRecords = records.Where(l => l.LeaveType == lt).ToList();
            // Leave types with no records this year get no row.
            if (typeRecords.Count == 0) continue;

            sb.Append($"{lt,-18}");
            foreach (var s in statuses)
            {
                // This sums TotalDays rather than counting records, so each cell
                // shows days.
                var days = typeRecords.Where(l => l.Status == s).Sum(l => l.TotalDays);
                sb.Append(days > 0 ? $"{days,12}" : $"{"—",12}");
            }
            // The row total sums all statuses, so it can exceed the sum of the visible cells.
            sb.AppendLine($"{typeRecords.Sum(l => l.TotalDays),12}");
        }

        sb.AppendLine(dash);
        sb.Append($"{"ALL TYPES",-18}");
        foreach (var s in statuses)
        {
            var days = records.Where(l => l.Status == s).Sum(l => l.TotalDays);
            sb.Append(days > 0 ? $"{days,12}" : $"{"—",12}");
        }
        sb.AppendLine($"{records.Sum(l => l.TotalDays),12}");
        sb.AppendLine();

        // ════════════════════════════════════════════════════════════════════
        // SECTION 4: Detailed leave records per employee
        // ════════════════════════════════════════════════════════════════════
        sb.AppendLine("SECTION 4: DETAILED LEAVE RECORDS");
        sb.AppendLine(line);

        // Groups all records, whatever their status; the footer reuses this grouping's count.
        var grouped = records.GroupBy(l => l.EmployeeId);
        foreach (var g in grouped.OrderBy(g => employeeLookup.GetValueOrDefault(g.Key)?.EmployeeNumber))
        {
            if (!employeeLookup.TryGetValue(g.Key, out var emp))
                continue;

            sb.AppendLine($"  {emp.EmployeeNumber} — {emp.FirstName} {emp.LastName}");
            sb.AppendLine($"  {"Leave Type",-15}{"First Day",-12}{"Last Day",-12}{"Days",6}  {"Status",-12}{"Reason"}");
            sb.AppendLine($"  {new string('-', 136)}");

            foreach (var l in g.OrderBy(l => l.StartDate))
            {
                // The shown reason depends on status: the cancellation reason for Cancelled, the
                // rejection reason for Rejected, otherwise the request reason; null prints
                // nothing.
                var reason = l.Status == LeaveStatus.Cancelled ? l.CancellationReason
                           : l.Status == LeaveStatus.Rejected ? l.RejectionReason
                           : l.Reason;
                // A 45-character reason becomes its first 30 characters plus an ellipsis; null
                // skips this because the lifted comparison is false.
                if (reason?.Length > 30) reason = reason[..30] + "…";

                sb.AppendLine($"  {l.LeaveType,-15}{l.StartDate,-12:dd/MM/yyyy}{l.EndDate,-12:dd/MM/yyyy}"
                    + $"{l.TotalDays,6}  {l.Status,-12}{reason}");
            }

            // Sub-total for employee
            var empTotal = g.Where(l => effectiveStatuses.Contains(l.Status)).Sum(l => l.TotalDays);
            sb.AppendLine($"  {new string('-', 136)}");
            // Width 39 equals Leave Type (15) + First Day (12) + Last Day (12), placing the total
            // under the Days column.
            sb.Append($"  {"Effective total:",-39}{empTotal,6}");
            // Cancelled and pending day sums are noted beside the effective total; rejected days
            // are not.
            if (g.Any(l => l.Status == LeaveStatus.Cancelled))
                sb.Append($"  (+ {g.Where(l => l.Status == LeaveStatus.Cancelled).Sum(l => l.TotalDays)} cancelled)");
            if (g.Any(l => l.Status == LeaveStatus.Pending))
                sb.Append($"  (+ {g.Where(l => l.Status == LeaveStatus.Pending).Sum(l => l.TotalDays)} pending)");
            sb.AppendLine();
            sb.AppendLine();
        }

        // ════════════════════════════════════════════════════════════════════
        // Footer
        // ════════════════════════════════════════════════════════════════════
        if (!records.Any())
        {
            sb.AppendLine("  No leave records found for this year.");
            sb.AppendLine();
        }

        // Counts record groups, so it includes any employee skipped in Section 4 for lacking a
        // lookup entry.
        sb.AppendLine($"Total employees with leave records: {grouped.Count()}");
        sb.AppendLine($"Total leave records: {records.Count}  (Effective: {effective.Count}, Pending: {records.Count(l => l.Status == LeaveStatus.Pending)}, Cancelled: {records.Count(l => l.Status == LeaveStatus.Cancelled)}, Rejected: {records.Count(l => l.Status == LeaveStatus.Rejected)})");

        // The em dashes and ellipsis become multibyte UTF-8 sequences, so byte length exceeds
        // character count.
        return Encoding.UTF8.GetBytes(sb.ToString());
    }
}
