/*
 * Employment states with fixed values; an unset field defaults to Active, zero.
 */
namespace GalriNex.Domain.Enums;

public enum EmploymentStatus
{
    Active = 0,
    OnProbation = 1,
    Suspended = 2,
    OnLeave = 3,
    Terminated = 4,
    Resigned = 5,
    Retired = 6,
    Deceased = 7
}
