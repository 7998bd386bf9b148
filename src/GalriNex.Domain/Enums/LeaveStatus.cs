/*
 * Leave request states with fixed values; an unset field reads as Pending, zero.
 */
namespace GalriNex.Domain.Enums;

public enum LeaveStatus
{
    Pending = 0,
    Approved = 1,
    Rejected = 2,
    Cancelled = 3,
    Corrected = 4,
    Taken = 5,
    ApprovedManual = 6,
    PartiallyApproved = 7
}
