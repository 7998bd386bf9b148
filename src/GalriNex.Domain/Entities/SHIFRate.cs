/*
 * SHIF employee and employer rates from a date, open-ended when EffectiveTo is null.
 */
namespace GalriNex.Domain.Entities;

public class SHIFRate : BaseEntity
{
    public decimal EmployeeRate { get; set; }
    public decimal EmployerRate { get; set; }
    public DateTime EffectiveFrom { get; set; }
    public DateTime? EffectiveTo { get; set; }
}
