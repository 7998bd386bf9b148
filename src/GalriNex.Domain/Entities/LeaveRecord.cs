/*
 * One leave request for an employee: its type, start and end dates, a stored day count and its
 * status. It also records who approved, rejected or cancelled it and when. TotalDays is stored,
 * not derived from the dates here.
 */
using GalriNex.Domain.Enums;

namespace GalriNex.Domain.Entities;

public class LeaveRecord : BaseEntity
{
    public int EmployeeId { get; set; }
    public Employee? Employee { get; set; }
    public LeaveType LeaveType { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public int TotalDays { get; set; }
    public string? Reason { get; set; }
    public LeaveStatus Status { get; set; }
    public string? ApprovedBy { get; set; }
    public DateTime? ApprovedDate { get; set; }
    public string? RejectionReason { get; set; }
    public string? CancelledBy { get; set; }
    public DateTime? CancelledDate { get; set; }
    public string? CancellationReason { get; set; }
}
