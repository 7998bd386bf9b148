/*
 * A pay run for one company: year, month, frequency, an optional week number, a date range and pay
 * date. It also holds a status, who processed and approved it, and totals across its entries. The
 * totals are stored fields, not sums computed from PayrollEntries, so they hold whatever was last
 * written.
 */
using GalriNex.Domain.Enums;

namespace GalriNex.Domain.Entities;

public class PayrollPeriod : BaseEntity
{
    public int CompanyId { get; set; }
    public Company? Company { get; set; }
    public int Year { get; set; }
    public int Month { get; set; }
    public PayFrequency PayFrequency { get; set; }
    public int? WeekNumber { get; set; }
    public string PeriodName { get; set; } = string.Empty;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public DateTime? PayDate { get; set; }
    public PayrollStatus Status { get; set; }
    public string? ProcessedBy { get; set; }
    public DateTime? ProcessedDate { get; set; }
    public string? ApprovedBy { get; set; }
    public DateTime? ApprovedDate { get; set; }
    public int TotalEmployees { get; set; }
    public decimal TotalGrossPay { get; set; }
    public decimal TotalNetPay { get; set; }
    public decimal TotalPAYE { get; set; }
    public decimal TotalSHIF { get; set; }
    public decimal TotalNSSF { get; set; }
    public decimal TotalHousingLevy { get; set; }
    public ICollection<PayrollEntry> PayrollEntries { get; set; } = new List<PayrollEntry>();
}
