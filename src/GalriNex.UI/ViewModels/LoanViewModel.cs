/*
 * Lists a company's active loans and drives a form for creating a new one. Load clears the EF
 * change tracker, then refills ActiveLoans from the loan service and Employees from the database
 * context, both filtered by the company id read from the delegate at that moment.
 * CalculateRepayment derives the monthly instalment from principal, rate and tenure. CreateLoan
 * validates the form, saves through the loan service, writes an audit entry, closes the form and
 * reloads both lists, showing any failure in a message box.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;
using GalriNex.Infrastructure.Data;
using System.Windows;

namespace GalriNex.UI.ViewModels;

public partial class LoanViewModel : ObservableObject
{
    private readonly ILoanService _loanService;
    private readonly IAuditService _auditService;
    private readonly CompanyIdHolder _companyIdHolder;
    private readonly PayrollDbContext _context;
    /// <summary>
    /// The company id is fetched through this delegate on every Load, so a change of company takes
    /// effect on the next load without rebuilding the view model.
    /// </summary>
    private readonly Func<int> _getCompanyId;

    public ObservableCollection<Loan> ActiveLoans { get; } = [];
    public ObservableCollection<Employee> Employees { get; } = [];

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isCreating;
    [ObservableProperty] private Loan? _selectedLoan;

    // Create loan form
    [ObservableProperty] private int _loanEmployeeId;
    [ObservableProperty] private string _loanType = "Staff Loan";
    [ObservableProperty] private decimal _loanPrincipal;
    [ObservableProperty] private decimal _loanInterestRate;
    [ObservableProperty] private int _loanTenureMonths = 12;
    [ObservableProperty] private decimal _loanMonthlyRepayment;
    [ObservableProperty] private DateTime _loanDisbursementDate = DateTime.Today;

    public LoanViewModel(
        ILoanService loanService,
        IAuditService auditService,
        CompanyIdHolder companyIdHolder,
        PayrollDbContext context,
        Func<int> getCompanyId)
    {
        _loanService = loanService;
        _auditService = auditService;
        _companyIdHolder = companyIdHolder;
        _context = context;
        _getCompanyId = getCompanyId;
    }

    [RelayCommand]
    private async Task Load()
    {
        IsLoading = true;
        try
        {
            // Clearing the tracker drops entities cached by earlier loads on this shared context,
            // so the queries below return current database values rather than previously tracked
            // instances.
            _context.ChangeTracker.Clear();
            var companyId = _getCompanyId();
            var loans = await _loanService.GetActiveLoansAsync(companyId);
            ActiveLoans.Clear();
            foreach (var l in loans) ActiveLoans.Add(l);

            // Only employees of this company that are both flagged active and in Active employment
            // status are offered, ordered by employee number.
            var employees = await _context.Employees
                .Where(e => e.CompanyId == companyId && e.IsActive && e.EmploymentStatus == EmploymentStatus.Active)
                .OrderBy(e => e.EmployeeNumber)
                .ToListAsync();
            Employees.Clear();
            foreach (var e in employees) Employees.Add(e);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand] private void ShowCreateLoan() => IsCreating = true;
    [RelayCommand] private void CancelCreate() => IsCreating = false;

    [RelayCommand]
    private void CalculateRepayment()
    {
        // A zero or negative principal or tenure leaves the previous repayment untouched, which
        // also avoids dividing by zero.
        if (LoanPrincipal <= 0 || LoanTenureMonths <= 0) return;

        if (LoanInterestRate > 0)
        {
            // Converts the annual percentage to a monthly fraction, for example 12 becomes 0.01.
            var monthlyRate = LoanInterestRate / 100m / 12m;
            // Math.Pow works on double, so the factor (1+r)^n is computed in double and cast back
            // to decimal.
            var factor = (decimal)Math.Pow((double)(1 + monthlyRate), LoanTenureMonths);
            // Amortised instalment P·r·f/(f−1). Example: 100000 at 12% over 12 months gives
            // r=0.01, f≈1.126825, so the payment is about 8884.88.
            LoanMonthlyRepayment = Math.Round(LoanPrincipal * monthlyRate * factor / (factor - 1), 2);
        }
        else
        {
            // A zero or negative rate falls through to an even split, for example 120000 over 12
            // months gives 10000.
            LoanMonthlyRepayment = Math.Round(LoanPrincipal / LoanTenureMonths, 2);
        }
    }

    [RelayCommand]
    private async Task CreateLoan()
    {
        try
        {
            // Checks run in order and stop at the first failure, showing a warning and creating
            // nothing; an id of zero means no employee was picked.
            if (LoanEmployeeId <= 0)
            {
                MessageBox.Show("Please select an employee.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (LoanPrincipal <= 0)
            {
                MessageBox.Show("Principal amount must be greater than zero.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The repayment is not recalculated here, so the user must have run CalculateRepayment
            // or typed a value.
            if (LoanMonthlyRepayment <= 0)
            {
                MessageBox.Show("Please calculate or enter monthly repayment.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The reference combines the date and time to the second with the employee id, so two
            // loans for one employee on the same day get different references.
            var loan = new Loan
            {
                EmployeeId = LoanEmployeeId,
                LoanReference = $"LN-{DateTime.Now:yyyyMMddHHmmss}-{LoanEmployeeId}",
                LoanType = LoanType,
                PrincipalAmount = LoanPrincipal,
                InterestRate = LoanInterestRate,
                TenureMonths = LoanTenureMonths,
                MonthlyRepayment = LoanMonthlyRepayment,
                DisbursementDate = LoanDisbursementDate,
            };

            await _loanService.CreateLoanAsync(loan);
            // loan.Id is read after the create call, so the audit entry carries whatever id the
            // save left on the entity.
            await _auditService.LogAsync(_companyIdHolder.CurrentUserName, AuditAction.Create, "Loan", loan.Id,
                $"Created loan '{loan.LoanReference}' for employee ID {loan.EmployeeId}, KES {loan.PrincipalAmount:N2}.");
            IsCreating = false;
            // Reloading shows the new loan in the list and clears the change tracker again.
            await Load();
        }
        catch (Exception ex)
        {
            // Any exception from saving, auditing or reloading lands here; if it happens before
            // IsCreating is reset, the form stays open.
            MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
