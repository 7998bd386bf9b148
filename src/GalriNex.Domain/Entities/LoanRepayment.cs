/*
 * One payment against a loan, with the balance left after it and the optional payroll period that
 * took it.
 */
namespace GalriNex.Domain.Entities;

public class LoanRepayment : BaseEntity
{
    public int LoanId { get; set; }
    public Loan? Loan { get; set; }
    public int? PayrollPeriodId { get; set; }
    public decimal Amount { get; set; }
    public decimal BalanceAfter { get; set; }
    public DateTime RepaymentDate { get; set; }
}
