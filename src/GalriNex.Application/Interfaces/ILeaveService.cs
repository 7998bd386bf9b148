using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;

namespace GalriNex.Application.Interfaces;

/// <summary>
/// Service for managing employee leave applications, approvals, balances,
/// and public holidays.
/// </summary>
public interface ILeaveService
{
    /// <summary>Applies for leave.</summary>
    Task<LeaveRecord> ApplyLeaveAsync(LeaveRecord leave);

    /// <summary>Approves a leave application.</summary>
    Task<LeaveRecord> ApproveLeaveAsync(int leaveId, string approvedBy);

    /// <summary>Rejects a leave application.</summary>
    Task<LeaveRecord> RejectLeaveAsync(int leaveId, string rejectedBy, string reason);

    /// <summary>Cancels a leave application.</summary>
    Task<LeaveRecord> CancelLeaveAsync(int leaveId, string cancelledBy, string reason);

    /// <summary>Corrects the dates of a leave record, recording the reason and who made the correction.</summary>
    Task<LeaveRecord> CorrectLeaveRecordAsync(int leaveRecordId, DateTime newStartDate, DateTime newEndDate, string reason, string correctedBy);

    /// <summary>Retrieves all leave records for an employee.</summary>
    Task<IEnumerable<LeaveRecord>> GetEmployeeLeavesAsync(int employeeId, int? year = null);

    /// <summary>Gets pending leave applications for a company.</summary>
    Task<IEnumerable<LeaveRecord>> GetPendingLeavesAsync(int companyId);

    /// <summary>Gets an employee's leave balance for a year.</summary>
    Task<LeaveBalance?> GetLeaveBalanceAsync(int employeeId, int year);

    /// <summary>Initializes an employee's leave balance for a year.</summary>
    Task InitializeLeaveBalanceAsync(int employeeId, int year);

    /// <summary>Calculates the number of working days in a date range, excluding public holidays and non-working days per the work-days-per-week setting.</summary>
    int CountWorkingDays(DateTime startDate, DateTime endDate, IEnumerable<DateTime> publicHolidays, decimal workDaysPerWeek = 5m);

    /// <summary>Gets all public holidays for a year.</summary>
    Task<IEnumerable<PublicHoliday>> GetPublicHolidaysAsync(int year);

    /// <summary>Adds a public holiday.</summary>
    Task<PublicHoliday> AddPublicHolidayAsync(PublicHoliday holiday);

    /// <summary>Removes a public holiday.</summary>
    Task RemovePublicHolidayAsync(int holidayId);
}
