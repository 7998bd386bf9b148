/*
 * Creates salary advances and lists them for a company or an employee, working directly on the
 * SalaryAdvances set. Creation fills the derived repayment fields before saving.
 */
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;
using GalriNex.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace GalriNex.Infrastructure.Services;

public class SalaryAdvanceService : ISalaryAdvanceService
{
    private readonly PayrollDbContext _context;

    public SalaryAdvanceService(PayrollDbContext context)
    {
        _context = context;
    }

    public async Task<SalaryAdvance> CreateAdvanceAsync(SalaryAdvance advance)
    {
        advance.OutstandingAmount = advance.Amount;
        if (advance.RepaymentMonths > 0)
        {
            // The deduction is the amount divided by the months, rounded to 2 places: 1000 over 3
            // gives 333.33. A zero or negative month count leaves the value as passed in.
            advance.MonthlyDeduction = Math.Round(advance.Amount / advance.RepaymentMonths, 2);
        }
        advance.CreatedBy = "System";
        _context.SalaryAdvances.Add(advance);
        await _context.SaveChangesAsync();
        return advance;
    }

    public async Task<IEnumerable<SalaryAdvance>> GetActiveAdvancesAsync(int companyId)
    {
        return await _context.SalaryAdvances
            .Include(a => a.Employee)
            .Where(a => a.Employee.CompanyId == companyId && a.IsActive && !a.IsFullyRepaid)
            .OrderBy(a => a.Employee.EmployeeNumber)
            .ToListAsync();
    }

    public async Task<IEnumerable<SalaryAdvance>> GetEmployeeAdvancesAsync(int employeeId)
    {
        // Unlike the company list, this keeps fully repaid advances while they are active, newest
        // first.
        return await _context.SalaryAdvances
            .Where(a => a.EmployeeId == employeeId && a.IsActive)
            .OrderByDescending(a => a.AdvanceDate)
            .ToListAsync();
    }
}
