/*
 * Creates, updates, lists and repays employee loans through the payroll database context.
 * CreateLoanAsync sets the starting balance and status, and each repayment lowers the balance and
 * is logged as a LoanRepayment row tied to a payroll period. A loan whose balance reaches zero is
 * marked paid off. Each write method saves through SaveChangesAsync before returning.
 */
using Microsoft.EntityFrameworkCore;
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;
using GalriNex.Infrastructure.Data;

namespace GalriNex.Infrastructure.Services
{
    public class LoanService : ILoanService
    {
        private readonly PayrollDbContext _context;

        public LoanService(PayrollDbContext context)
        {
            _context = context;
        }

        public async Task<Loan> CreateLoanAsync(Loan loan)
        {
            // The caller's balance, status and creator are overwritten, so a new loan of 1000
            // always starts Active with 1000 outstanding.
            loan.OutstandingBalance = loan.PrincipalAmount;
            loan.Status = LoanStatus.Active;
            loan.CreatedBy = "System";
            _context.Loans.Add(loan);
            await _context.SaveChangesAsync();
            return loan;
        }

        public async Task<Loan> UpdateLoanAsync(Loan loan)
        {
            loan.UpdatedAt = DateTime.Now;
            // Update marks the loan and its reachable related entities for saving, so the caller's
            // whole object graph is written back. UpdatedAt uses local time.
            _context.Loans.Update(loan);
            await _context.SaveChangesAsync();
            return loan;
        }

        public async Task<IEnumerable<Loan>> GetEmployeeLoansAsync(int employeeId, LoanStatus? status = null)
        {
            // Rows with IsActive false are hidden here whatever their Status, so PaidOff loans
            // stay visible but removed ones do not.
            var query = _context.Loans.Where(l => l.EmployeeId == employeeId && l.IsActive);
            
            if (status.HasValue)
            {
                query = query.Where(l => l.Status == status.Value);
            }

            // Newest disbursements come first.
            return await query.OrderByDescending(l => l.DisbursementDate).ToListAsync();
        }

        public async Task<IEnumerable<Loan>> GetActiveLoansAsync(int companyId)
        {
            // Employee is loaded with each loan because the company filter and the ordering both
            // go through it, and callers receive it populated.
            return await _context.Loans
                .Include(l => l.Employee)
                .Where(l => l.Employee.CompanyId == companyId && l.IsActive && l.Status == LoanStatus.Active)
                .OrderBy(l => l.Employee.EmployeeNumber)
                .ToListAsync();
        }

        public async Task ProcessLoanRepayment(int loanId, decimal amount, int payrollPeriodId)
        {
            var loan = await _context.Loans.FindAsync(loanId) ?? throw new InvalidOperationException("Loan not found.");
            // The full amount is added to TotalRepaid even when it exceeds the balance. For
            // example, 500 paid on 300 outstanding adds 500, leaves -200, and the balance is then
            // clamped to 0 and the loan marked PaidOff.
            loan.TotalRepaid += amount;
            loan.OutstandingBalance -= amount;
            
            if (loan.OutstandingBalance <= 0)
            {
                loan.OutstandingBalance = 0;
                loan.Status = LoanStatus.PaidOff;
                loan.CompletionDate = DateTime.Now;
            }

            // BalanceAfter records the balance after clamping, so it never goes below zero.
            var repayment = new LoanRepayment
            {
                LoanId = loanId,
                PayrollPeriodId = payrollPeriodId,
                Amount = amount,
                BalanceAfter = loan.OutstandingBalance,
                RepaymentDate = DateTime.Now,
                CreatedBy = "System"
            };

            _context.LoanRepayments.Add(repayment);
            // The loan changes and the new repayment row are saved in one SaveChangesAsync call.
            await _context.SaveChangesAsync();
        }
    }
}
