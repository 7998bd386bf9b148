/*
 * Lists deduction categories with explicit values; Disciplinary takes twelve, placed after Other
 * at eleven.
 */
namespace GalriNex.Domain.Enums;

public enum DeductionType
{
    PAYE = 0,
    SHIF = 1,
    NSSF = 2,
    HousingLevy = 3,
    HELB = 4,
    SaccoContribution = 5,
    UnionDues = 6,
    LoanRepayment = 7,
    Advance = 8,
    Pension = 9,
    Insurance = 10,
    Other = 11,
    Disciplinary = 12
}
