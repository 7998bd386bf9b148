using GalriNex.Domain.Entities;

namespace GalriNex.Application.Interfaces;

/// <summary>
/// Service for managing salary advances — distinct from formal loans.
/// </summary>
public interface ISalaryAdvanceService
{
    /// <summary>Creates a new salary advance.</summary>
    Task<SalaryAdvance> CreateAdvanceAsync(SalaryAdvance advance);

    /// <summary>Gets all active salary advances for a company.</summary>
    Task<IEnumerable<SalaryAdvance>> GetActiveAdvancesAsync(int companyId);

    /// <summary>Gets all advances for a specific employee.</summary>
    Task<IEnumerable<SalaryAdvance>> GetEmployeeAdvancesAsync(int employeeId);
}
