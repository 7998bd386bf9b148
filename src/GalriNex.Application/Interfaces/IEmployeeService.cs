using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;

namespace GalriNex.Application.Interfaces;

/// <summary>
/// Service for managing employee records, including creation, updates,
/// deactivation, and querying employees by company or filters.
/// </summary>
public interface IEmployeeService
{
    /// <summary>Creates a new employee record.</summary>
    Task<Employee> CreateEmployeeAsync(Employee employee);

    /// <summary>Updates an existing employee record.</summary>
    Task<Employee> UpdateEmployeeAsync(Employee employee);

    /// <summary>Deactivates an employee (soft delete) without losing payroll history.</summary>
    Task DeactivateEmployeeAsync(int employeeId);

    /// <summary>Reactivates a previously deactivated employee.</summary>
    Task ReactivateEmployeeAsync(int employeeId);

    /// <summary>Retrieves an employee by ID.</summary>
    Task<Employee?> GetEmployeeAsync(int employeeId);

    /// <summary>Retrieves all employees for a company.</summary>
    Task<IEnumerable<Employee>> GetAllEmployeesAsync(int companyId);

    /// <summary>Retrieves only active employees for a company.</summary>
    Task<IEnumerable<Employee>> GetActiveEmployeesAsync(int companyId);

    /// <summary>Retrieves employees relevant to a specific payroll period and pay frequency.</summary>
    Task<IEnumerable<Employee>> GetEmployeesForPayrollPeriodAsync(int companyId, DateTime periodStart, DateTime periodEnd, PayFrequency payFrequency);

    /// <summary>Searches employees by a search term.</summary>
    Task<IEnumerable<Employee>> SearchEmployeesAsync(int companyId, string searchTerm);

    /// <summary>Generates the next employee number for a company.</summary>
    Task<string> GenerateEmployeeNumberAsync(int companyId);

    /// <summary>Checks if an employee number already exists.</summary>
    Task<bool> EmployeeNumberExistsAsync(string employeeNumber, int companyId);
}
