/*
 * A job title with an optional code and a numeric grade level.
 */
namespace GalriNex.Domain.Entities;

public class Designation : BaseEntity
{
    public string Title { get; set; } = string.Empty;
    public string? Code { get; set; }
    public int GradeLevel { get; set; }
}
