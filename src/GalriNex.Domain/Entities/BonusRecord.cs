/*
 * A bonus amount, its optional payroll period, and whether it was processed.
 */
namespace GalriNex.Domain.Entities;

public class BonusRecord : BaseEntity
{
    public int? PayrollPeriodId { get; set; }
    public decimal Amount { get; set; }
    public bool IsProcessed { get; set; }
}
