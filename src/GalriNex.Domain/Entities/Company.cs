/*
 * The employer: its name, tax and fund registration numbers, contact details, pay day, and working
 * days per week, which is five unless set.
 */
namespace GalriNex.Domain.Entities;

public class Company : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string KRAPin { get; set; } = string.Empty;
    public string? NSSFNumber { get; set; }
    public string? SHIFNumber { get; set; }
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public int PayDay { get; set; }
    public decimal WorkDaysPerWeek { get; set; } = 5;
}
