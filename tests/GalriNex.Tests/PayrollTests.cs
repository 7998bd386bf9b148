/*
 * Tests of the payroll service through period creation, attendance, processing, approval, payment,
 * reversal, deletion and year-end. Each figure is checked against hand-worked NSSF tiers, SHIF,
 * housing levy, PAYE bands and reliefs. The Run record bundles a fresh seeded database, one
 * company and the payroll service, with helpers that add staff, create 2025 periods and process
 * them, so each test reads as a short script. Processing writes entries and takes loan repayments,
 * while approval and reversal change loans and one-off deductions in turn, so the tests follow the
 * order of steps the service allows.
 */
using System.Text;
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace GalriNex.Tests;

public class PayrollTests
{
    /// <summary>A seeded database with a company, and the payroll service the view model calls.</summary>
    private sealed record Run(SeededDb Db, Company Co, IPayrollService Pay) : IDisposable
    {
        /// <summary>
        /// Disposing the record disposes its seeded database, so each test's "using var r" cleans
        /// up after it.
        /// </summary>
        public void Dispose() => Db.Dispose();
        public static async Task<Run> StartAsync() { var db = await SeededDb.CreateAsync(); return new(db, await db.AddCompanyAsync(), db.Get<IPayrollService>()); }
        public GalriNex.Infrastructure.Data.PayrollDbContext Ctx => Db.Db;
        /// <summary>
        /// Every staff member joins the run's company in Finance; setup is handed on to
        /// AddEmployeeAsync to shape the employee.
        /// </summary>
        public Task<Employee> Staff(string name, decimal salary, Action<Employee>? setup = null) => Db.AddEmployeeAsync(Co, name, salary, "Finance", setup);
        /// <summary>
        /// All periods are in 2025, and week is only given for weekly and bi-weekly periods.
        /// </summary>
        public Task<PayrollPeriod> Period(int month, PayFrequency f = PayFrequency.Monthly, int? week = null) => Pay.CreatePayrollPeriodAsync(Co.Id, 2025, month, f, week);
        /// <summary>
        /// Creates the month's monthly period and processes it straight away, returning the
        /// processed period with its totals.
        /// </summary>
        public async Task<PayrollPeriod> Processed(int month) => await Pay.ProcessPayrollAsync((await Period(month)).Id);
        /// <summary>
        /// Keyed by employee id, so a period is expected to hold one entry per employee.
        /// </summary>
        public async Task<Dictionary<int, PayrollEntry>> Entries(int periodId) => (await Pay.GetPayrollEntriesAsync(periodId)).ToDictionary(e => e.EmployeeId);
    }

    private static DateTime D(int month, int day) => new(2025, month, day);
    /// <summary>
    /// Every step the service refuses in these tests is expected to fail with
    /// InvalidOperationException.
    /// </summary>
    private static Task Refused(Func<Task> job) => Assert.ThrowsAsync<InvalidOperationException>(job);

    [Fact]
    public async Task Periods_are_named_and_dated_and_repeats_or_missing_weeks_refused()
    {
        using var r = await Run.StartAsync();
        var month = await r.Period(2);
        // A monthly period runs from the 1st to the month's last day, and February 2025 has 28
        // days.
        Assert.Equal(("February 2025", D(2, 1), D(2, 28)), (month.PeriodName, month.StartDate, month.EndDate));
        // 1 Jan 2025 is a Wednesday, so week 1 starts on Monday 30 Dec 2024.
        var week = await r.Period(3, PayFrequency.Weekly, 10);
        // Week 10 starts nine weeks, or 63 days, after 30 Dec 2024: Monday 3 March to Sunday 9
        // March.
        Assert.Equal(("Week 10 2025 (Casual/Weekly)", D(3, 3), D(3, 9)), (week.PeriodName, week.StartDate, week.EndDate));
        var biWeek = await r.Period(5, PayFrequency.BiWeekly, 10);
        // Bi-weeks run 14 days from the same Monday: bi-week 10 starts 126 days later on 5 May and
        // ends 18 May, and its name carries no casual label.
        Assert.Equal(("Bi-Week 10 2025", D(5, 5), D(5, 18)), (biWeek.PeriodName, biWeek.StartDate, biWeek.EndDate));

        // A second February is refused, and so are week 10 again under another month and a weekly
        // period with no week number, leaving the three periods above.
        await Refused(() => r.Period(2));
        await Refused(() => r.Period(4, PayFrequency.Weekly, 10));
        await Refused(() => r.Period(3, PayFrequency.Weekly));
        Assert.Equal(3, (await r.Pay.GetPayrollPeriodsAsync(r.Co.Id)).Count());
    }

    [Fact]
    public async Task Attendance_is_kept_and_pays_daily_and_hourly_staff()
    {
        using var r = await Run.StartAsync();
        // Casuals are weekly workers on a daily or hourly rate with no salary; rate sets which
        // one.
        Task<Employee> Casual(string name, Action<Employee> rate) => r.Staff(name, 0, e => { e.PayFrequency = PayFrequency.Weekly; e.DefaultDaysPerWeek = 5; rate(e); });
        var daily = await Casual("Daily", e => { e.PayRateType = PayRateType.Daily; e.DailyRate = 1000; });
        var hourly = await Casual("Hourly", e => { e.PayRateType = PayRateType.Hourly; e.HourlyRate = 200; });
        await r.Staff("Salaried", 50000);
        var w = await r.Period(3, PayFrequency.Weekly, 10);
        Task Save(Employee e, decimal days, decimal hours) => r.Pay.SaveAttendanceRecordAsync(new() { EmployeeId = e.Id, PayrollPeriodId = w.Id, DaysWorked = days, HoursWorked = hours });

        // Only the daily and hourly workers are casuals for the week; the salaried monthly worker
        // is not listed.
        var casuals = await r.Pay.GetCasualEmployeesForPeriodAsync(r.Co.Id, w.StartDate, w.EndDate, w.PayFrequency);
        Assert.Equal(new[] { daily.Id, hourly.Id }, casuals.Select(e => e.Id));
        await Save(daily, 3, 0);
        // With one of the two casuals recorded, the status reads (2, 1).
        Assert.Equal((2, 1), await r.Pay.GetAttendanceStatusAsync(w.Id, r.Co.Id, w.StartDate, w.EndDate, w.PayFrequency));
        // A second save for the same employee and period replaces the first: the list below holds
        // 4 days, not both 3 and 4.
        await Save(daily, 4, 0);
        await Save(hourly, 3, 25);
        var records = (await r.Pay.GetAttendanceRecordsAsync(w.Id)).ToList();
        Assert.Equal(new[] { (4m, 0m), (3m, 25m) }, records.Select(a => (a.DaysWorked, a.HoursWorked)));

        // The weekly run pays only the two casuals, so the salaried worker gets no entry.
        Assert.Equal(2, (await r.Pay.ProcessPayrollAsync(w.Id)).TotalEmployees);
        var pay = await r.Entries(w.Id);
        Assert.Equal((4000m, 5000m), (pay[daily.Id].BasicSalary, pay[hourly.Id].BasicSalary)); // 4 x 1000, 25 x 200

        // Deleting the daily worker's record leaves only the hourly worker's.
        await r.Pay.DeleteAttendanceRecordAsync(records[0].Id);
        Assert.Equal(hourly.Id, Assert.Single(await r.Pay.GetAttendanceRecordsAsync(w.Id)).EmployeeId);
    }

    [Fact]
    public async Task Monthly_salary_matches_hand_figures_then_is_approved_and_paid()
    {
        using var r = await Run.StartAsync();
        var amina = await r.Staff("Amina", 50000);
        await r.Staff("Baraka", 80000);
        var period = await r.Processed(3);
        var all = await r.Entries(period.Id);
        // Amina's net pay is 50000 less NSSF 3000, SHIF 1375, levy 750 and PAYE 5527.10 (8245.85
        // less 2718.75 of reliefs), which gives 39347.90.
        var e = all[amina.Id];
        // NSSF 6% of 8000 = 480 + 6% of 42000 = 2520; SHIF 2.75% = 1375; levy 1.5% = 750.
        Assert.Equal((480m, 2520m, 3000m, 1375m, 750m), (e.NSSFTierI, e.NSSFTierII, e.TotalNSSF, e.SHIF, e.HousingLevy));
        // Taxable 50000 - 3000 - 1375 - 750 = 44875: 2400 + 8333 x 25% + 12542 x 30% = 8245.85.
        Assert.Equal((44875m, 8245.85m), (e.TaxableIncome, e.TaxBeforeRelief));
        // Reliefs: personal 2400 + 15% of SHIF 206.25 + 15% of levy 112.50 = 2718.75.
        Assert.Equal((2718.75m, 5527.10m, 39347.90m), (e.TotalRelief, e.PAYE, e.NetPay));

        decimal Sum(Func<PayrollEntry, decimal> f) => all.Values.Sum(f);
        // The period keeps the count of its entries, and each of its totals is the sum of that
        // field over the entries.
        Assert.Equal((PayrollStatus.Processed, 2), (period.Status, period.TotalEmployees));
        Assert.Equal((Sum(x => x.GrossPay), Sum(x => x.NetPay), Sum(x => x.PAYE), Sum(x => x.SHIF), Sum(x => x.TotalNSSF), Sum(x => x.HousingLevy)),
            (period.TotalGrossPay, period.TotalNetPay, period.TotalPAYE, period.TotalSHIF, period.TotalNSSF, period.TotalHousingLevy));
        // Approval and then payment move the period to Paid; the status test below covers the
        // refused orders.
        await r.Pay.ApprovePayrollAsync(period.Id, "admin");
        await r.Pay.MarkAsPaidAsync(period.Id, "admin");
        Assert.Equal(PayrollStatus.Paid, (await r.Pay.GetPayrollPeriodsAsync(r.Co.Id)).Single().Status);
    }

    [Fact]
    public async Task Allowances_deductions_HELB_pension_custom_rate_and_leave_allowance()
    {
        using var r = await Run.StartAsync();
        var emp = await r.Staff("Rich", 60000, e =>
        {
            e.HasHELBLoan = true; e.HELBMonthlyDeduction = 1500; e.HousingAllowance = 10000;
            e.Allowances.Add(new EmployeeAllowance { AllowanceType = AllowanceType.Lunch, Amount = 3000 });
            e.Allowances.Add(new EmployeeAllowance { AllowanceType = AllowanceType.Leave, IsAutoCalculated = true, CalculationPercentage = 8.33m });
            e.Deductions.Add(new EmployeeDeduction { DeductionType = DeductionType.SaccoContribution, Amount = 2000 });
            e.Deductions.Add(new EmployeeDeduction { DeductionType = DeductionType.Pension, Amount = 5, IsPercentage = true });
            e.Deductions.Add(new EmployeeDeduction { DeductionType = DeductionType.Disciplinary, Amount = 2000 });
        });
        // Five approved annual leave days in March count towards the leave allowance.
        r.Ctx.LeaveRecords.Add(new LeaveRecord { LeaveType = LeaveType.Annual, EmployeeId = emp.Id, StartDate = D(3, 3), EndDate = D(3, 7), TotalDays = 5, Status = LeaveStatus.Approved });
        await r.Ctx.SaveChangesAsync();
        // A pre-tax custom rate of 1% employee and 2% employer share, effective from January, so
        // it comes off before tax in March.
        await r.Db.Get<IStatutoryRateService>().SaveCustomRateAsync(new CustomStatutoryRate { Name = "Welfare", Code = "WLF", EmployeeRate = 1, EmployerRate = 2, IsPreTax = true, EffectiveFrom = D(1, 1) });

        var e = (await r.Entries((await r.Processed(3)).Id))[emp.Id];
        // Leave allowance: 8.33% of 60000 = 4998, for 5 of 21 days = 1190.
        Assert.Equal((3000m, 1190m, 74190m), (e.OtherAllowances, e.LeaveAllowance, e.GrossPay));
        // NSSF 480 + 3971.40, SHIF 2040.22, levy 1112.85, pension 5% 3709.50, pre-tax welfare 1% 741.90.
        Assert.Equal((4451.40m, 2040.22m, 1112.85m, 3709.50m), (e.TotalNSSF, e.SHIF, e.HousingLevy, e.PensionContribution));
        // The custom rate's employee share is the entry's one detail line in the Deduction
        // category.
        Assert.Equal(741.90m, e.Details.Single(d => d.Category == "Deduction").Amount);
        // Taxable 62134.13: 2400 + 2083.25 + 29801.13 x 30% = 13423.59, less reliefs 2400 + 306.03 + 166.93.
        Assert.Equal((62134.13m, 13423.59m, 10550.63m), (e.TaxableIncome, e.TaxBeforeRelief, e.PAYE));
        // Net 74190 - 20397.00 statutory (with HELB 1500) - 7709.50 other (with SACCO 2000 and disciplinary 2000).
        Assert.Equal((1500m, 2000m, 2000m, 46083.50m), (e.HELBDeduction, e.SaccoDeduction, e.OtherDeductions, e.NetPay));
    }

    [Fact]
    public async Task Joiner_and_leaver_are_pro_rated_and_unpaid_leave_is_deducted()
    {
        using var r = await Run.StartAsync();
        // The joiner starts on Monday 17 March.
        var joiner = await r.Staff("Joiner", 42000, e => e.DateOfJoining = D(3, 17));
        var leaver = await r.Staff("Leaver", 42000);
        var unpaid = await r.Staff("Unpaid", 42000);
        var leave = r.Db.Get<ILeaveService>();
        var record = await leave.ApplyLeaveAsync(new LeaveRecord { EmployeeId = unpaid.Id, LeaveType = LeaveType.Unpaid, StartDate = D(3, 10), EndDate = D(3, 11) });
        await leave.ApproveLeaveAsync(record.Id, "admin");
        // The leaver is deactivated through the employee service, then given 14 March as the
        // termination date and saved.
        await r.Db.Get<IEmployeeService>().DeactivateEmployeeAsync(leaver.Id);
        r.Ctx.Employees.Find(leaver.Id)!.DateOfTermination = D(3, 14);
        await r.Ctx.SaveChangesAsync();

        // Joiner: 42000 x 11/21 = 22000, less NSSF 1320, SHIF 605 and levy 330, is 19745; the 10%
        // tax stays under the 2400 personal relief, so PAYE is nil.
        var pay = await r.Entries((await r.Processed(3)).Id);
        // March 2025 has 21 weekdays; the joiner works 11 of them, the leaver 10.
        Assert.Equal((22000m, 19745m), (pay[joiner.Id].BasicSalary, pay[joiner.Id].NetPay));
        // Leaver: 42000 x 10/21 = 20000, less NSSF 1200, SHIF 550 and levy 300, is 17950, again
        // with no PAYE.
        Assert.Equal((20000m, 17950m), (pay[leaver.Id].BasicSalary, pay[leaver.Id].NetPay));
        // Two unpaid days of 21 cost 4000; the statutory figures stay on 42000 (PAYE 3424.10).
        var u = pay[unpaid.Id];
        // Taxable 42000 - 2520 - 1155 - 630 = 37695, tax 6091.85 less reliefs 2667.75; net 42000 -
        // 4000 - 4305 - 3424.10 = 30270.90.
        Assert.Equal((2m, 4000m, 3424.10m, 30270.90m), (u.UnpaidLeaveDays, u.AbsenceDeduction, u.PAYE, u.NetPay));
    }

    [Fact]
    public async Task Loan_is_repaid_and_closed_and_reversal_restores_it()
    {
        using var r = await Run.StartAsync();
        var emp = await r.Staff("Amina", 50000);
        var loans = r.Db.Get<ILoanService>();
        // A 7000 principal repaid at 5000 a month: March takes 5000, and April only the 2000 that
        // is left.
        var loan = await loans.CreateLoanAsync(new Loan { EmployeeId = emp.Id, PrincipalAmount = 7000, MonthlyRepayment = 5000, DisbursementDate = D(2, 10) });
        // Reads back the employee's one loan as its balance, total repaid and status.
        async Task<(decimal, decimal, LoanStatus)> State() { var l = (await loans.GetEmployeeLoansAsync(emp.Id)).Single(); return (l.OutstandingBalance, l.TotalRepaid, l.Status); }

        var march = await r.Processed(3);
        Assert.Equal(34347.90m, (await r.Entries(march.Id))[emp.Id].NetPay); // 39347.90 - 5000
        Assert.Equal((2000m, 5000m, LoanStatus.Active), await State());
        var april = await r.Processed(4);
        Assert.Equal(2000m, (await r.Entries(april.Id))[emp.Id].LoanRepayment);
        Assert.Equal((0m, 7000m, LoanStatus.PaidOff), await State());

        // Reversing April puts its 2000 back on the balance, reopens the loan and removes April's
        // repayment record, so only March's is left.
        await r.Pay.ReversePayrollAsync(april.Id, "admin");
        Assert.Equal((2000m, 5000m, LoanStatus.Active), await State());
        Assert.Equal(new int?[] { march.Id }, r.Ctx.LoanRepayments.Where(x => x.LoanId == loan.Id).Select(x => x.PayrollPeriodId).ToList());
    }

    [Fact]
    public async Task Status_rules_and_one_off_deductions_through_approval_and_reversal()
    {
        using var r = await Run.StartAsync();
        await r.Staff("Amina", 50000, e => e.Deductions.Add(new EmployeeDeduction { DeductionType = DeductionType.Other, Amount = 500, IsRecurring = false }));
        var id = (await r.Period(3)).Id;
        // Read without tracking, so the flag comes from the database and not from an object held
        // in memory.
        bool FineActive() => r.Ctx.EmployeeDeductions.AsNoTracking().Single().IsActive;

        // Before processing, both reversal and approval are refused.
        await Refused(() => r.Pay.ReversePayrollAsync(id, "admin"));
        await Refused(() => r.Pay.ApprovePayrollAsync(id, "boss"));
        // The one-off 500 comes off the usual 39347.90 net of a 50000 salary.
        Assert.Equal(38847.90m, (await r.Pay.ProcessPayrollAsync(id)).TotalNetPay); // 39347.90 - 500
        // Once processed, the period cannot be processed again, paid before approval or deleted.
        await Refused(() => r.Pay.ProcessPayrollAsync(id));
        await Refused(() => r.Pay.MarkAsPaidAsync(id, "boss"));
        await Refused(() => r.Pay.DeletePayrollPeriodAsync(id));
        await r.Pay.ApprovePayrollAsync(id, "boss");
        // Approval ends the one-off deduction, so no later period takes it again.
        Assert.False(FineActive());
        // Reversing the approved period makes the one-off active again and deletes the period's
        // entries, so it can be processed again.
        await r.Pay.ReversePayrollAsync(id, "admin");
        Assert.True(FineActive());
        Assert.Empty(await r.Pay.GetPayrollEntriesAsync(id));

        await r.Pay.ProcessPayrollAsync(id);
        await r.Pay.ApprovePayrollAsync(id, "boss");
        await r.Pay.MarkAsPaidAsync(id, "boss");
        // A paid period cannot be reversed.
        await Refused(() => r.Pay.ReversePayrollAsync(id, "admin"));
        // A period that was never processed can be deleted, leaving only the paid one.
        await r.Pay.DeletePayrollPeriodAsync((await r.Period(4)).Id);
        Assert.Equal(new[] { id }, (await r.Pay.GetPayrollPeriodsAsync(r.Co.Id)).Select(p => p.Id));
    }

    [Fact]
    public async Task Reversal_reactivates_only_the_one_offs_that_its_own_approval_ended()
    {
        using var r = await Run.StartAsync();
        EmployeeDeduction OneOff(string name) => new() { DeductionType = DeductionType.Other, Name = name, Amount = 500, IsRecurring = false };
        var emp = await r.Staff("Amina", 50000, e => { e.Deductions.Add(OneOff("March")); e.Deductions.Add(OneOff("Removed")); });
        string[] Active() => r.Ctx.EmployeeDeductions.AsNoTracking().Where(d => d.IsActive).Select(d => d.Name).ToArray();
        // Taken off the employee form, as EmployeeListViewModel does: inactive, no UpdatedBy.
        var removed = r.Ctx.EmployeeDeductions.Single(d => d.Name == "Removed");
        (removed.IsActive, removed.UpdatedAt) = (false, DateTime.Now);
        // Ended by hand as the employee form does, with no UpdatedBy, before any payroll runs.
        await r.Ctx.SaveChangesAsync();

        // March's approval ends the "March" one-off.
        await r.Pay.ApprovePayrollAsync((await r.Processed(3)).Id, "boss");
        var fine = OneOff("April");
        fine.EmployeeId = emp.Id;
        r.Ctx.EmployeeDeductions.Add(fine);
        await r.Ctx.SaveChangesAsync();
        // April's approval ends the "April" fine, so no deduction stays active.
        var april = await r.Processed(4);
        await r.Pay.ApprovePayrollAsync(april.Id, "boss");
        Assert.Empty(Active());

        // The reversal brings back only "April"; "March" was ended by another approval and
        // "Removed" by hand.
        await r.Pay.ReversePayrollAsync(april.Id, "boss");
        Assert.Equal(new[] { "April" }, Active());
        // Reversing a period that was processed but never approved brings nothing back.
        await r.Pay.ReversePayrollAsync((await r.Processed(5)).Id, "admin");
        Assert.Equal(new[] { "April" }, Active());
    }

    [Fact]
    public async Task One_entry_and_its_payslip_are_shown()
    {
        using var r = await Run.StartAsync();
        var emp = await r.Staff("Amina", 50000);
        var period = await r.Processed(3);
        // The entry is found by employee and period, then fetched again by its own id with the
        // employee's company loaded.
        var entry = (await r.Pay.GetEmployeePayrollEntry(emp.Id, period.Id))!;
        Assert.Equal("Acacia Ltd", (await r.Pay.GetPayrollEntryAsync(entry.Id))!.Employee.Company!.Name);

        var slip = Encoding.UTF8.GetString(await r.Db.Get<IReportService>().GeneratePayslipAsync(entry.Id));
        Assert.Contains("Period: March 2025", slip);
        // Each payslip line pads its label to 49 characters and right-aligns the amount in 14, in
        // N2 with the current culture's separators.
        Assert.Contains($"{"PAYE Payable",-49}{5527.10m,14:N2}", slip);
        Assert.Contains($"{"NET PAY",-49}{39347.90m,14:N2}", slip);
    }

    [Fact]
    public async Task Year_end_carries_unused_leave_capped_and_dated()
    {
        using var r = await Run.StartAsync();
        var a = await r.Staff("Amina", 40000);
        var b = await r.Staff("Baraka", 40000);
        // Amina has used 5 days of 2025, and Baraka carries 10 days into it.
        r.Ctx.LeaveBalances.AddRange(
            new LeaveBalance { EmployeeId = a.Id, Year = 2025, AnnualUsed = 5 },
            new LeaveBalance { EmployeeId = b.Id, Year = 2025, CarryForward = 10 });
        await r.Ctx.SaveChangesAsync();
        Task YearEnd(int year) => r.Pay.YearEndProcessingAsync(r.Co.Id, year, "admin");

        await Refused(() => YearEnd(2025)); // December not processed
        await r.Processed(12);
        // Even after December 2025 is processed, a year past the current one is refused.
        await Refused(() => YearEnd(DateTime.Now.Year + 1));
        await YearEnd(2025);
        var next = r.Ctx.LeaveBalances.AsNoTracking().Where(l => l.Year == 2026).ToDictionary(l => l.EmployeeId);
        // 21 accrued - 5 used = 16; 21 + 10 carried = 31, capped at the 21-day entitlement.
        Assert.Equal((16m, 21m), (next[a.Id].CarryForward, next[b.Id].CarryForward));
        // The 2026 carry-forward expires on 30 June 2027.
        Assert.Equal(new DateTime(2027, 6, 30), next[a.Id].CarryForwardExpiry);
    }
}
