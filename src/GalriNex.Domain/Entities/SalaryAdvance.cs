/*
 * A salary advance to an employee, spread over a number of months, with a monthly deduction, the
 * amount still owed and a repaid flag.
 */
namespace GalriNex.Domain.Entities;

public class SalaryAdvance : BaseEntity
{
    public int EmployeeId { get; set; }
    public Employee? Employee { get; set; }
    public decimal Amount { get; set; }
    public DateTime AdvanceDate { get; set; }
    public int RepaymentMonths { get; set; }
    public decimal MonthlyDeduction { get; set; }
    public decimal OutstandingAmount { get; set; }
    public bool IsFullyRepaid { get; set; }
}
