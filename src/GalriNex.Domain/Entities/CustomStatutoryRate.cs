/*
 * A user-defined contribution with separate employee and employer rates and caps, a pre-tax flag
 * and a date range. Its Code is unique in the database, so two rates cannot share one.
 */
namespace GalriNex.Domain.Entities;

public class CustomStatutoryRate : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string? Description { get; set; }
    public CustomRateCalculationType CalculationType { get; set; }
    public decimal EmployeeRate { get; set; }
    public decimal EmployerRate { get; set; }
    public decimal MaxEmployeeAmount { get; set; }
    public decimal MaxEmployerAmount { get; set; }
    public bool IsPreTax { get; set; }
    public DateTime EffectiveFrom { get; set; }
    public DateTime? EffectiveTo { get; set; }
}
