/*
 * Employment arrangements with explicit values zero to five; the zero default is Permanent.
 */
namespace GalriNex.Domain.Enums;

public enum EmploymentType
{
    Permanent = 0,
    Contract = 1,
    Casual = 2,
    Intern = 3,
    Temporary = 4,
    PartTime = 5
}
