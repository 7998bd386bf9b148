namespace GalriNex.Domain.Entities;

/// <summary>
/// Defines how a custom rate is applied to an employee's salary
/// </summary>
public enum CustomRateCalculationType
{
    /// <summary>
    /// Values are explicit, so reordering or renumbering members would change what
    /// already-persisted numbers mean.
    /// </summary>
    PercentageOfGross = 0, // Apply as percentage of gross pay
    FlatAmount = 1,         // Apply as fixed amount
    Both = 2
}
