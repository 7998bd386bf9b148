/*
 * Tests of the loan and salary advance services against a seeded database: creating loans, listing
 * them by company and by employee, repaying them, and creating and listing advances. Each test
 * builds its own database through SeededDb, seeds a company and employees, and calls the service.
 * It then clears the change tracker before reading back, so the assertions check stored rows
 * rather than the tracked objects the service returned.
 */
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace GalriNex.Tests;

public class LoanTests
{
    /// <summary>A loan built and saved as LoanViewModel.CreateLoan does, less the monthly repayment its own formula computes.</summary>
    private static Task<Loan> CreateLoanAsync(SeededDb db, int employeeId, decimal principal, decimal rate, int months,
        DateTime? disbursed = null) =>
        db.Get<ILoanService>().CreateLoanAsync(new Loan
        {
            EmployeeId = employeeId, LoanReference = $"LN-{DateTime.Now:yyyyMMdd}-{employeeId}", LoanType = "Staff Loan",
            PrincipalAmount = principal, InterestRate = rate, TenureMonths = months,
            DisbursementDate = disbursed ?? DateTime.Today,
        });

    [Fact]
    public async Task A_loan_is_created_active_owing_its_principal()
    {
        using var db = await SeededDb.CreateAsync();
        var company = await db.AddCompanyAsync();
        var jane = await db.AddEmployeeAsync(company, "Jane", 60000m);

        // The 12% rate over 12 months adds nothing to the balance asserted below: the outstanding
        // balance starts at the bare principal.
        await CreateLoanAsync(db, jane.Id, 100000m, 12m, 12);

        // Without clearing, EF Core would hand back the instance it already tracks, so a value set
        // in memory but never saved would still pass.
        db.Db.ChangeTracker.Clear();
        var saved = await db.Db.Loans.SingleAsync();
        Assert.Equal((LoanStatus.Active, 100000m), (saved.Status, saved.OutstandingBalance));
    }

    [Fact]
    public async Task Company_active_loans_and_an_employee_loans_are_listed()
    {
        using var db = await SeededDb.CreateAsync();
        var company = await db.AddCompanyAsync();
        var jane = await db.AddEmployeeAsync(company, "Jane", 60000m);
        var paul = await db.AddEmployeeAsync(company, "Paul", 50000m);
        var other = await db.AddCompanyAsync();
        var outsider = await db.AddEmployeeAsync(other, "Omar", 40000m);

        // Jane gets two interest-free loans a year apart, Paul one, and an employee of a second
        // company one, which no list for the first company may include.
        var old = await CreateLoanAsync(db, jane.Id, 1000m, 0m, 2, new DateTime(2024, 3, 1));
        var recent = await CreateLoanAsync(db, jane.Id, 6000m, 0m, 6, new DateTime(2025, 3, 1));
        var paulLoan = await CreateLoanAsync(db, paul.Id, 3000m, 0m, 3);
        await CreateLoanAsync(db, outsider.Id, 2000m, 0m, 2);
        // Repaying the whole 1000 pays the old loan off, so it leaves the active list but stays in
        // Jane's full list.
        await db.Get<ILoanService>().ProcessLoanRepayment(old.Id, 1000m, 0);
        db.Db.ChangeTracker.Clear();

        var loans = db.Get<ILoanService>();
        var active = (await loans.GetActiveLoansAsync(company.Id)).ToList();
        // Only this company's two still-active loans are expected, in this order; the paid-off
        // loan and the other company's loan are left out.
        Assert.Equal([recent.Id, paulLoan.Id], active.Select(l => l.Id));
        // Each listed loan comes with its Employee loaded, so the name is read without another
        // query.
        Assert.Equal("Jane", active[0].Employee!.FirstName);

        // Jane's loans come with the later disbursement first, and the optional status argument
        // narrows them to PaidOff.
        Assert.Equal([recent.Id, old.Id], (await loans.GetEmployeeLoansAsync(jane.Id)).Select(l => l.Id));
        Assert.Equal([old.Id], (await loans.GetEmployeeLoansAsync(jane.Id, LoanStatus.PaidOff)).Select(l => l.Id));
    }

    [Fact]
    public async Task A_partial_repayment_keeps_the_loan_active_and_an_overpayment_clamps_at_zero_and_closes_it()
    {
        using var db = await SeededDb.CreateAsync();
        var company = await db.AddCompanyAsync();
        var jane = await db.AddEmployeeAsync(company, "Jane", 60000m);
        var loan = await CreateLoanAsync(db, jane.Id, 100m, 0m, 1);
        var service = db.Get<ILoanService>();

        // 100 less 40 leaves 60, so the loan stays Active.
        await service.ProcessLoanRepayment(loan.Id, 40m, 0);
        db.Db.ChangeTracker.Clear();
        var part = await db.Db.Loans.SingleAsync();
        Assert.Equal((LoanStatus.Active, 60m, 40m), (part.Status, part.OutstandingBalance, part.TotalRepaid));

        // 150 against a balance of 60: the balance stops at 0 instead of -90, while TotalRepaid
        // takes the full 150 to reach 190.
        await service.ProcessLoanRepayment(loan.Id, 150m, 0);
        db.Db.ChangeTracker.Clear();
        var saved = await db.Db.Loans.SingleAsync();
        Assert.Equal((LoanStatus.PaidOff, 0m, 190m), (saved.Status, saved.OutstandingBalance, saved.TotalRepaid));
        Assert.NotNull(saved.CompletionDate);
        // Each repayment leaves a record of the balance after it, here 60 and then 0.
        Assert.Equal([60m, 0m], db.Db.LoanRepayments.OrderBy(r => r.Id).AsEnumerable().Select(r => r.BalanceAfter));

        // An id that matches no loan is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ProcessLoanRepayment(loan.Id + 99, 10m, 0));
    }

    [Fact]
    public async Task Salary_advance_is_created_fully_outstanding_and_listed()
    {
        using var db = await SeededDb.CreateAsync();
        var company = await db.AddCompanyAsync();
        var jane = await db.AddEmployeeAsync(company, "Jane", 60000m);
        var paul = await db.AddEmployeeAsync(company, "Paul", 50000m);
        var advances = db.Get<ISalaryAdvanceService>();

        var first = await advances.CreateAdvanceAsync(new SalaryAdvance
            { EmployeeId = jane.Id, Amount = 1000m, RepaymentMonths = 3, AdvanceDate = new DateTime(2025, 1, 10) });
        var second = await advances.CreateAdvanceAsync(new SalaryAdvance
            { EmployeeId = jane.Id, Amount = 500m, RepaymentMonths = 1, AdvanceDate = new DateTime(2025, 4, 10) });
        var repaid = await advances.CreateAdvanceAsync(new SalaryAdvance
            { EmployeeId = paul.Id, Amount = 200m, RepaymentMonths = 2, AdvanceDate = new DateTime(2025, 2, 1) });
        // Marked fully repaid by hand and saved, so Paul's only advance is no longer active.
        repaid.IsFullyRepaid = true;
        await db.Db.SaveChangesAsync();
        db.Db.ChangeTracker.Clear();

        var saved = await db.Db.SalaryAdvances.SingleAsync(a => a.Id == first.Id);
        // The monthly deduction is 1000 over 3 months, 333.333..., kept to two places as 333.33,
        // and the whole amount starts outstanding.
        Assert.Equal((1000m, 333.33m, false), (saved.OutstandingAmount, saved.MonthlyDeduction, saved.IsFullyRepaid));

        var active = (await advances.GetActiveAdvancesAsync(company.Id)).ToList();
        // The active list is sorted here, so only which advances it holds is checked, not the
        // service's order.
        Assert.Equal([first.Id, second.Id], active.Select(a => a.Id).Order());
        Assert.All(active, a => Assert.Equal("Jane", a.Employee!.FirstName));
        // Jane's advances come with the later advance date first, and Paul's repaid advance still
        // shows in his own list.
        Assert.Equal([second.Id, first.Id], (await advances.GetEmployeeAdvancesAsync(jane.Id)).Select(a => a.Id));
        Assert.Equal([repaid.Id], (await advances.GetEmployeeAdvancesAsync(paul.Id)).Select(a => a.Id));
    }
}
