/*
 * An employee loan: reference, free-text type, principal, interest rate, tenure and monthly
 * repayment, with running totals repaid and outstanding and a status. The totals are stored
 * fields, so they change only when code writes them.
 */
using GalriNex.Domain.Enums;

namespace GalriNex.Domain.Entities;

public class Loan : BaseEntity
{
    public int EmployeeId { get; set; }
    public Employee? Employee { get; set; }
    public string LoanReference { get; set; } = string.Empty;
    public string LoanType { get; set; } = string.Empty;
    public decimal PrincipalAmount { get; set; }
    public decimal InterestRate { get; set; }
    public int TenureMonths { get; set; }
    public decimal MonthlyRepayment { get; set; }
    public decimal TotalRepaid { get; set; }
    public decimal OutstandingBalance { get; set; }
    public DateTime DisbursementDate { get; set; }
    public DateTime? CompletionDate { get; set; }
    public LoanStatus Status { get; set; }
}
