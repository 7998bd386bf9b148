/*
 * Loan states with fixed values; the zero default is Pending, before Active.
 */
namespace GalriNex.Domain.Enums;

public enum LoanStatus
{
    Pending = 0,
    Active = 1,
    PaidOff = 2,
    WrittenOff = 3,
    Suspended = 4
}
