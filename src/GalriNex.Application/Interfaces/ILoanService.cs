using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;

namespace GalriNex.Application.Interfaces;

/// <summary>
/// Service for managing employee loans,
/// including repayment tracking and payroll integration.
/// </summary>
public interface ILoanService
{
    /// <summary>Creates a new loan.</summary>
    Task<Loan> CreateLoanAsync(Loan loan);

    /// <summary>Updates an existing loan.</summary>
    Task<Loan> UpdateLoanAsync(Loan loan);

    /// <summary>Retrieves all loans for an employee.</summary>
    Task<IEnumerable<Loan>> GetEmployeeLoansAsync(int employeeId, LoanStatus? status = null);

    /// <summary>Gets active loans for a company.</summary>
    Task<IEnumerable<Loan>> GetActiveLoansAsync(int companyId);

    /// <summary>
    /// Processes a loan repayment (called by payroll processing).
    /// </summary>
    Task ProcessLoanRepayment(int loanId, decimal amount, int payrollPeriodId);
}
