/*
 * A named holiday with a date, a recurring flag, and an optional month and day for recurrence.
 */
namespace GalriNex.Domain.Entities;

public class PublicHoliday : BaseEntity
{
    public DateTime Date { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsRecurring { get; set; }
    public int? RecurringMonth { get; set; }
    public int? RecurringDay { get; set; }
}
