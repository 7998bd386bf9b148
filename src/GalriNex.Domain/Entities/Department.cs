/*
 * A named department with an optional code, owned by a company.
 */
namespace GalriNex.Domain.Entities;

public class Department : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string? Code { get; set; }
    public int CompanyId { get; set; }
}
