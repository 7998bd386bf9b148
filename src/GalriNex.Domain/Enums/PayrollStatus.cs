/*
 * Payroll run states with fixed values; the zero default is Draft.
 */
namespace GalriNex.Domain.Enums;

public enum PayrollStatus
{
    Draft = 0,
    Processing = 1,
    Processed = 2,
    Approved = 3,
    Paid = 4,
    Cancelled = 5,
    Reversed = 6
}
