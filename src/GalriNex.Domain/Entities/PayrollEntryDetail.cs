/*
 * An itemised entry line. The deduction-column converter totals rows with Category "Deduction" or
 * "OtherDeduction" by exact ItemName.
 */
namespace GalriNex.Domain.Entities;

public class PayrollEntryDetail : BaseEntity
{
    public int PayrollEntryId { get; set; }
    public string Category { get; set; } = string.Empty;
    public string ItemName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string? Notes { get; set; }
}
