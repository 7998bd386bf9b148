/*
 * NSSF contribution settings valid from a date: two tier limits, with separate employee and
 * employer rates for each tier. EffectiveTo is open when null.
 */
namespace GalriNex.Domain.Entities;

public class NSSFRate : BaseEntity
{
    public decimal TierILimit { get; set; }
    public decimal TierIILimit { get; set; }
    public decimal EmployeeRateTierI { get; set; }
    public decimal EmployeeRateTierII { get; set; }
    public decimal EmployerRateTierI { get; set; }
    public decimal EmployerRateTierII { get; set; }
    public DateTime EffectiveFrom { get; set; }
    public DateTime? EffectiveTo { get; set; }
}
