/*
 * An overtime amount, its optional payroll period, and a processed flag.
 */
namespace GalriNex.Domain.Entities;

public class OvertimeRecord : BaseEntity
{
    public int? PayrollPeriodId { get; set; }
    public decimal Amount { get; set; }
    public bool IsProcessed { get; set; }
}
