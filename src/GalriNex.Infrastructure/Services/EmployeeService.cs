/*
 * Manages employee records in PayrollDbContext, from creation through deactivation and
 * reactivation, along with the queries payroll runs on them. Creation and reactivation pass the
 * current count of active employees to LicenseGuard.EnforceEmployeeLimit before any change is
 * saved. Deactivation does not delete the row; it sets flags and a termination date, which the
 * payroll-period query later reads to decide whether the employee is still paid. Read methods load
 * Department and Designation, and the payroll-facing ones also load collections filtered to
 * active, unprocessed or approved entries. Employee numbers follow an "EMP" prefix plus at least
 * three digits.
 */
using Microsoft.EntityFrameworkCore;
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;
using GalriNex.Infrastructure.Data;

namespace GalriNex.Infrastructure.Services;

public class EmployeeService : IEmployeeService
{
    private readonly PayrollDbContext _context;

    public EmployeeService(PayrollDbContext context)
    {
        _context = context;
    }

    public async Task<Employee> CreateEmployeeAsync(Employee employee)
    {
        // The count is taken before Add, so it does not include the employee being created.
        LicenseGuard.EnforceEmployeeLimit(
            await _context.Employees.CountAsync(e => e.IsActive));
        _context.Employees.Add(employee);
        await _context.SaveChangesAsync();
        return employee;
    }

    public async Task<Employee> UpdateEmployeeAsync(Employee employee)
    {
        // UpdatedAt is set before Update so the new timestamp is saved with the other changes;
        // Update marks the entity as modified as a whole rather than comparing individual values.
        employee.UpdatedAt = DateTime.UtcNow;
        _context.Employees.Update(employee);
        await _context.SaveChangesAsync();
        return employee;
    }

    public async Task DeactivateEmployeeAsync(int employeeId)
    {
        // An unknown id leaves the method without error and saves nothing.
        var employee = await _context.Employees.FindAsync(employeeId);
        if (employee != null)
        {
            employee.IsActive = false;
            employee.EmploymentStatus = EmploymentStatus.Terminated;
            // Calling this again on an already terminated employee moves the termination date to
            // the new time.
            employee.DateOfTermination = DateTime.UtcNow;
            employee.UpdatedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();
        }
    }

    public async Task ReactivateEmployeeAsync(int employeeId)
    {
        var employee = await _context.Employees.FindAsync(employeeId);
        if (employee != null)
        {
            // A returning employee takes a place under the licence's limit like a new one.
            if (!employee.IsActive)
                LicenseGuard.EnforceEmployeeLimit(await _context.Employees.CountAsync(e => e.IsActive));
            employee.IsActive = true;
            employee.EmploymentStatus = EmploymentStatus.Active;
            // Clearing the date means the payroll-period query includes this employee only through
            // the Active status check.
            employee.DateOfTermination = null;
            employee.UpdatedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();
        }
    }

    public async Task<Employee?> GetEmployeeAsync(int employeeId)
    {
        // The filtered includes load only active allowances and deductions and only active loans.
        // The method returns null when no employee has the id.
        return await _context.Employees
            .Include(e => e.Department)
            .Include(e => e.Designation)
            .Include(e => e.Allowances.Where(a => a.IsActive))
            .Include(e => e.Deductions.Where(d => d.IsActive))
            .Include(e => e.Loans.Where(l => l.IsActive && l.Status == LoanStatus.Active))
            .FirstOrDefaultAsync(e => e.Id == employeeId);
    }

    public async Task<IEnumerable<Employee>> GetAllEmployeesAsync(int companyId)
    {
        return await _context.Employees
            .Include(e => e.Department)
            .Include(e => e.Designation)
            .Where(e => e.CompanyId == companyId)
            .OrderBy(e => e.EmployeeNumber)
            .ToListAsync();
    }

    public async Task<IEnumerable<Employee>> GetActiveEmployeesAsync(int companyId)
    {
        // The result holds active staff with their unprocessed overtime and bonuses and their
        // approved or taken leave.
        return await _context.Employees
            .Include(e => e.Department)
            .Include(e => e.Designation)
            .Include(e => e.Allowances.Where(a => a.IsActive))
            .Include(e => e.Deductions.Where(d => d.IsActive))
            .Include(e => e.Loans.Where(l => l.IsActive && l.Status == LoanStatus.Active))
            .Include(e => e.OvertimeRecords.Where(o => o.IsActive && !o.IsProcessed))
            .Include(e => e.BonusRecords.Where(b => b.IsActive && !b.IsProcessed))
            .Include(e => e.LeaveRecords.Where(l => l.IsActive && (l.Status == LeaveStatus.Approved || l.Status == LeaveStatus.Taken)))
            .Where(e => e.CompanyId == companyId && e.IsActive && e.EmploymentStatus == EmploymentStatus.Active)
            .OrderBy(e => e.EmployeeNumber)
            .ToListAsync();
    }

    /// <summary>
    /// Clearing the tracker detaches every entity in this context, so any pending unsaved changes
    /// are dropped and the query reads fresh rows. Employees are included if they joined on or
    /// before the period end and are either Active or terminated on or after the period start. For
    /// a 1–31 January period, someone terminated on 15 January is included, while someone
    /// terminated on 31 December is not.
    /// </summary>
    public async Task<IEnumerable<Employee>> GetEmployeesForPayrollPeriodAsync(int companyId, DateTime periodStart, DateTime periodEnd, PayFrequency payFrequency)
    {
        // Clear the ChangeTracker before querying to prevent stale data from previous queries.
        _context.ChangeTracker.Clear();
        
        return await _context.Employees
            .Include(e => e.Department)
            .Include(e => e.Designation)
            .Include(e => e.Allowances.Where(a => a.IsActive))
            .Include(e => e.Deductions.Where(d => d.IsActive))
            .Include(e => e.Loans.Where(l => l.IsActive && l.Status == LoanStatus.Active))
            .Include(e => e.OvertimeRecords.Where(o => o.IsActive && !o.IsProcessed))
            .Include(e => e.BonusRecords.Where(b => b.IsActive && !b.IsProcessed))
            .Include(e => e.LeaveRecords.Where(l => l.IsActive && (l.Status == LeaveStatus.Approved || l.Status == LeaveStatus.Taken)))
            .Where(e => e.CompanyId == companyId 
                && e.PayFrequency == payFrequency
                && e.DateOfJoining.Date <= periodEnd.Date
                && (e.EmploymentStatus == EmploymentStatus.Active || 
                    (e.DateOfTermination != null && e.DateOfTermination.Value.Date >= periodStart.Date)))
            .OrderBy(e => e.EmployeeNumber)
            .ToListAsync();
    }

    public async Task<IEnumerable<Employee>> SearchEmployeesAsync(int companyId, string searchTerm)
    {
        // Wrapping the term in % matches it anywhere in the field, and an empty term matches every
        // non-null value.
        var searchPattern = $"%{searchTerm}%";
        
        return await _context.Employees
            .Include(e => e.Department)
            .Include(e => e.Designation)
            .Where(e => e.CompanyId == companyId &&
                       (EF.Functions.Like(e.EmployeeNumber, searchPattern) ||
                        EF.Functions.Like(e.FirstName, searchPattern) ||
                        EF.Functions.Like(e.LastName, searchPattern) ||
                        EF.Functions.Like(e.NationalId, searchPattern) ||
                        EF.Functions.Like(e.KRAPin, searchPattern)))
            .OrderBy(e => e.EmployeeNumber)
            .ToListAsync();
    }

    public async Task<string> GenerateEmployeeNumberAsync(int companyId)
    {
        // Get the highest employee number for this company; a longer number is the higher, so
        // "EMP1000" comes before "EMP999".
        var lastEmployee = await _context.Employees
            .Where(e => e.CompanyId == companyId)
            .OrderByDescending(e => e.EmployeeNumber.Length).ThenByDescending(e => e.EmployeeNumber)
            .FirstOrDefaultAsync();
        
        if (lastEmployee == null)
        {
            return "EMP001";
        }
        
        // Extract number from the last employee number
        var lastNumber = lastEmployee.EmployeeNumber.Replace("EMP", "");
        // For example, "EMP041" gives "041", which parses as 41, and the method returns "EMP042".
        // D3 only pads to at least three digits, so 999 becomes "EMP1000".
        if (int.TryParse(lastNumber, out int number))
        {
            var nextNumber = number + 1;
            return $"EMP{nextNumber:D3}";
        }
        
        // Fallback: count-based generation
        var count = await _context.Employees.CountAsync(e => e.CompanyId == companyId);
        return $"EMP{(count + 1):D3}";
    }

    public async Task<bool> EmployeeNumberExistsAsync(string employeeNumber, int companyId)
    {
        // The match is exact and limited to one company, so two companies may use the same number.
        return await _context.Employees
            .AnyAsync(e => e.EmployeeNumber == employeeNumber && e.CompanyId == companyId);
    }
}
