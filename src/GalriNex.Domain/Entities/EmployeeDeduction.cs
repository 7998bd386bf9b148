/*
 * A deduction for one employee, given as an amount or a percentage, recurring by default, with an
 * optional date range.
 */
using GalriNex.Domain.Enums;

namespace GalriNex.Domain.Entities;

public class EmployeeDeduction : BaseEntity
{
    public int EmployeeId { get; set; }
    public DeductionType DeductionType { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public bool IsPercentage { get; set; }
    public bool IsRecurring { get; set; } = true;
    public DateTime? EffectiveFrom { get; set; }
    public DateTime? EffectiveTo { get; set; }
}
