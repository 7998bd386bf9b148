/*
 * Builds the dashboard figures for one company from the payroll database in a single call. It
 * loads the company's IsActive employees with their departments, then queries payroll periods,
 * pending leaves and active loans, and derives totals, monthly trends and a department breakdown
 * in memory. The injected context may be shared with other services, and clearing its change
 * tracker discards whatever entities it was tracking before these queries run.
 */
using Microsoft.EntityFrameworkCore;
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Enums;
using GalriNex.Infrastructure.Data;

namespace GalriNex.Infrastructure.Services;

public class DashboardService : IDashboardService
{
    private readonly PayrollDbContext _context;

    public DashboardService(PayrollDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Figures for one company; ChangeTracker.Clear drops any cached entities so the counts reflect
    /// the stored data.
    /// </summary>
    public async Task<DashboardData> GetDashboardDataAsync(int companyId)
    {
        _context.ChangeTracker.Clear();

        var now = DateTime.Now;
        // Midnight on the first of the current local month; for example, 15 March at 14:20 gives 1
        // March 00:00. Hires and terminations are compared only against this lower bound, so dates
        // later in the month, or in the future, also count.
        var startOfMonth = new DateTime(now.Year, now.Month, 1);

        var employees = await _context.Employees.Include(e => e.Department)
            .Where(e => e.CompanyId == companyId && e.IsActive).ToListAsync();

        // Rows with IsActive can still have another employment status; totals count both, averages
        // and department figures only Active.
        var activeEmployees = employees.Where(e => e.EmploymentStatus == EmploymentStatus.Active).ToList();

        // This is the latest finished period by EndDate. It is null when none exists, and then the
        // cost figures below fall back to 0.
        var lastPayroll = await _context.PayrollPeriods
            .Where(p => p.CompanyId == companyId && (p.Status == PayrollStatus.Processed || p.Status == PayrollStatus.Approved || p.Status == PayrollStatus.Paid))
            .OrderByDescending(p => p.EndDate).FirstOrDefaultAsync();

        // Periods of every status are loaded here. Trends are drawn only from these 12, so if many
        // of them are unfinished, fewer than six trend points appear.
        var recentPayrolls = await _context.PayrollPeriods
            .Where(p => p.CompanyId == companyId)
            .OrderByDescending(p => p.EndDate).Take(12).ToListAsync();

        // The filter goes through the Employee navigation, so leave records of inactive employees
        // are counted as well.
        var pendingLeaves = await _context.LeaveRecords
            .CountAsync(l => l.Employee.CompanyId == companyId && l.Status == LeaveStatus.Pending);

        var activeLoans = await _context.Loans
            .CountAsync(l => l.Employee.CompanyId == companyId && l.Status == LoanStatus.Active && l.IsActive);

        // From the 12 most recent periods by end date, keeps up to six finished ones and reorders
        // them oldest first for charting.
        var monthlyTrends = recentPayrolls
            .Where(p => p.Status == PayrollStatus.Processed || p.Status == PayrollStatus.Approved || p.Status == PayrollStatus.Paid)
            .Take(6)
            .OrderBy(p => p.EndDate)
            .Select(p => new MonthlyTrend
            {
                Month = p.PeriodName,
                GrossPay = p.TotalGrossPay,
                NetPay = p.TotalNetPay,
                Deductions = p.TotalPAYE + p.TotalSHIF + p.TotalNSSF + p.TotalHousingLevy
            }).ToList();

        // Employees without a department form a single "Unassigned" group. TotalCost sums
        // GrossSalary, while AverageSalary below uses BasicSalary.
        var departmentBreakdown = activeEmployees
            .GroupBy(e => e.Department?.Name ?? "Unassigned")
            .Select(g => new DepartmentSummary
            {
                DepartmentName = g.Key,
                EmployeeCount = g.Count(),
                TotalCost = g.Sum(e => e.GrossSalary)
            }).OrderByDescending(d => d.EmployeeCount).ToList();

        // The Any check is needed because Average throws on an empty sequence, so with no Active
        // employees AverageSalary is 0.
        return new DashboardData
        {
            TotalEmployees = employees.Count,
            ActiveEmployees = activeEmployees.Count,
            NewHiresThisMonth = employees.Count(e => e.DateOfJoining >= startOfMonth),
            // Deactivation clears IsActive, so terminations are counted over all the company's rows.
            TerminationsThisMonth = await _context.Employees.CountAsync(e => e.CompanyId == companyId && e.DateOfTermination >= startOfMonth),
            TotalPayrollCost = lastPayroll?.TotalGrossPay ?? 0,
            TotalNetPay = lastPayroll?.TotalNetPay ?? 0,
            TotalStatutoryDeductions = (lastPayroll != null) ? (lastPayroll.TotalPAYE + lastPayroll.TotalSHIF + lastPayroll.TotalNSSF + lastPayroll.TotalHousingLevy) : 0,
            AverageSalary = activeEmployees.Any() ? activeEmployees.Average(e => e.BasicSalary) : 0,
            DepartmentBreakdown = departmentBreakdown,
            MonthlyTrends = monthlyTrends,
            RecentPayrolls = recentPayrolls,
            PendingLeaves = pendingLeaves,
            ActiveLoans = activeLoans
        };
    }
}
