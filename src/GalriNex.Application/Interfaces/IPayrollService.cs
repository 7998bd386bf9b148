using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;

namespace GalriNex.Application.Interfaces;

/// <summary>
/// Orchestrates the payroll cycle: creation, processing, approval,
/// payment, and reversal of payroll periods, plus attendance for casual employees.
/// </summary>
public interface IPayrollService
{
    /// <summary>Creates a new payroll period for a given month.</summary>
    Task<PayrollPeriod> CreatePayrollPeriodAsync(int companyId, int year, int month);

    /// <summary>Creates a payroll period for the specified pay frequency.</summary>
    Task<PayrollPeriod> CreatePayrollPeriodAsync(
        int companyId,
        int year,
        int month,
        PayFrequency payFrequency,
        int? weekNumber = null);

    /// <summary>Processes a payroll period, calculating all payroll entries.</summary>
    Task<PayrollPeriod> ProcessPayrollAsync(int payrollPeriodId);

    /// <summary>Approves a processed payroll period.</summary>
    Task<PayrollPeriod> ApprovePayrollAsync(int payrollPeriodId, string approvedBy);

    /// <summary>Marks a payroll period as paid.</summary>
    Task<PayrollPeriod> MarkAsPaidAsync(int payrollPeriodId, string paidBy);

    /// <summary>Reverses a payroll period.</summary>
    Task ReversePayrollAsync(int payrollPeriodId, string reversedBy);

    /// <summary>Deletes a payroll period.</summary>
    Task DeletePayrollPeriodAsync(int payrollPeriodId);

    /// <summary>Gets a payroll period.</summary>
    Task<PayrollPeriod?> GetPayrollPeriodAsync(int payrollPeriodId);

    /// <summary>Gets all payroll periods for a company.</summary>
    Task<IEnumerable<PayrollPeriod>> GetPayrollPeriodsAsync(int companyId, int? year = null);

    /// <summary>Gets payroll entries for a period.</summary>
    Task<IEnumerable<PayrollEntry>> GetPayrollEntriesAsync(int payrollPeriodId);

    /// <summary>Gets a specific payroll entry.</summary>
    Task<PayrollEntry?> GetPayrollEntryAsync(int entryId);

    /// <summary>Gets a payroll entry for a specific employee for a specific period.</summary>
    Task<PayrollEntry?> GetEmployeePayrollEntry(int employeeId, int payrollPeriodId);

    /// <summary>Performs year-end processing for a company.</summary>
    Task YearEndProcessingAsync(int companyId, int year, string processedBy);

    /// <summary>Gets the attendance records for a specific payroll period.</summary>
    Task<IEnumerable<AttendanceRecord>> GetAttendanceRecordsAsync(int payrollPeriodId);

    /// <summary>Saves or updates an attendance record.</summary>
    Task SaveAttendanceRecordAsync(AttendanceRecord record);

    /// <summary>Deletes an attendance record by ID.</summary>
    Task DeleteAttendanceRecordAsync(int attendanceRecordId);

    /// <summary>
    /// Gets casual employees for a specific payroll period and pay frequency.
    /// </summary>
    Task<IEnumerable<Employee>> GetCasualEmployeesForPeriodAsync(int companyId, DateTime periodStart, DateTime periodEnd, PayFrequency payFrequency);

    /// <summary>
    /// Quick attendance status for a pay period: (totalCasualEmployees, employeesMarkedAttended).
    /// </summary>
    Task<(int TotalCasualEmployees, int EmployeesMarkedAttended)> GetAttendanceStatusAsync(int payrollPeriodId, int companyId, DateTime periodStart, DateTime periodEnd, PayFrequency payFrequency);
}
