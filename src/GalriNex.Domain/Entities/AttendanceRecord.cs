/*
 * Days and hours one employee worked in one payroll period; the context allows one such row per
 * pair.
 */
namespace GalriNex.Domain.Entities;

public class AttendanceRecord : BaseEntity
{
    public int EmployeeId { get; set; }
    public Employee? Employee { get; set; }
    public int PayrollPeriodId { get; set; }
    public decimal DaysWorked { get; set; }
    public decimal HoursWorked { get; set; }
    public string? Notes { get; set; }
}
