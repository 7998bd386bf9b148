/*
 * Declares the dashboard contract: one call takes a company id and returns a DashboardData
 * snapshot. The snapshot holds headcounts, payroll totals and an average salary, pending leave and
 * active loan counts, and per-department, per-month and recent-payroll lists.
 */
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;

namespace GalriNex.Application.Interfaces;

public interface IDashboardService
{
    Task<DashboardData> GetDashboardDataAsync(int companyId);
}

public class DashboardData
{
    public int TotalEmployees { get; set; }
    public int ActiveEmployees { get; set; }
    public int NewHiresThisMonth { get; set; }
    public int TerminationsThisMonth { get; set; }
    public decimal TotalPayrollCost { get; set; }
    public decimal TotalNetPay { get; set; }
    public decimal TotalStatutoryDeductions { get; set; }
    public decimal AverageSalary { get; set; }
    public int PendingLeaves { get; set; }
    public int ActiveLoans { get; set; }
    /// <summary>
    /// These three lists start empty, so a new DashboardData can be enumerated before anything
    /// fills them.
    /// </summary>
    public List<DepartmentSummary> DepartmentBreakdown { get; set; } = new();
    public List<MonthlyTrend> MonthlyTrends { get; set; } = new();
    public List<PayrollPeriod> RecentPayrolls { get; set; } = new();
}

public class DepartmentSummary
{
    public string DepartmentName { get; set; } = string.Empty;
    public int EmployeeCount { get; set; }
    public decimal TotalCost { get; set; }
}

public class MonthlyTrend
{
    /// <summary>
    /// Month is a plain string, so its format is set by whatever fills the trend list.
    /// </summary>
    public string Month { get; set; } = string.Empty;
    public decimal GrossPay { get; set; }
    public decimal NetPay { get; set; }
    public decimal Deductions { get; set; }
}
