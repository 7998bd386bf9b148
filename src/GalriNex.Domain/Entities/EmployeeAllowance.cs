/*
 * An allowance line with a type, name and amount. Flags say whether it is taxed and recurring, or
 * worked out from a percentage.
 */
using GalriNex.Domain.Enums;

namespace GalriNex.Domain.Entities;

public class EmployeeAllowance : BaseEntity
{
    public AllowanceType AllowanceType { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public bool IsTaxable { get; set; } = true;
    public bool IsRecurring { get; set; } = true;
    public bool IsAutoCalculated { get; set; }
    public decimal CalculationPercentage { get; set; }
}
