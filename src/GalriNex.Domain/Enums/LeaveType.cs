namespace GalriNex.Domain.Enums;

/// <summary>
/// Leave types
/// </summary>
public enum LeaveType
{
    /// <summary>
    /// Zero is the default for an unset field, so an unassigned leave type reads as Annual.
    /// </summary>
    Annual = 0,
    Sick = 1,
    Maternity = 2,
    Paternity = 3,
    Compassionate = 4,
    Study = 5,
    Unpaid = 6,
    Absence = 7,    // Absence without approval (disciplinary)
    Other = 8,
    Suspension = 9
}
