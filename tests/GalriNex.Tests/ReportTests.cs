/*
 * Tests of the report service's text and CSV output, each checking that the decoded text holds the
 * expected figures or sums. The ProcessedPayroll fixture builds one database for the whole class:
 * three employees in two departments, a flat custom rate, a loan, an approved leave, and processed
 * March, April and weekly week-10 periods. Most tests read entries back from that fixture and look
 * for their amounts in a report. One test builds its own database to check NSSF footers, a week
 * that crosses months in P10, and CSV quoting under another culture.
 */
using System.Globalization;
using System.Text;
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;

namespace GalriNex.Tests;

/// <summary>
/// Two processed monthly periods (March, April 2025) and a processed weekly period in March, for a
/// company with employees in two departments, a loan, an approved leave and a custom rate.
/// </summary>
public sealed class ProcessedPayroll : IAsyncLifetime
{
    public SeededDb Db { get; private set; } = null!;
    public Company Company { get; private set; } = null!;
    public Employee Amina { get; private set; } = null!;
    public Employee Brian { get; private set; } = null!;
    public PayrollPeriod March { get; private set; } = null!;
    public PayrollPeriod April { get; private set; } = null!;
    public PayrollPeriod MarchWeek { get; private set; } = null!;
    /// <summary>A Tuesday at least a week ahead (leave can't start in the past) that is no public holiday, nor the day after.</summary>
    public DateTime LeaveStart { get; } = Enumerable.Range(7, 28).Select(d => DateTime.Today.AddDays(d))
        .First(d => d.DayOfWeek == DayOfWeek.Tuesday && !new[] { (1, 1), (5, 1), (6, 1), (10, 10), (10, 20), (12, 12), (12, 25), (12, 26) }
            .Any(h => (h.Item1 == d.Month && (h.Item2 == d.Day || h.Item2 == d.Day + 1))));
    /// <summary>
    /// Resolved from the database's services on each use.
    /// </summary>
    public IReportService Reports => Db.Get<IReportService>();

    public async Task InitializeAsync()
    {
        Db = await SeededDb.CreateAsync();
        Company = await Db.AddCompanyAsync();
        Amina = await Db.AddEmployeeAsync(Company, "Amina", 50000);
        Brian = await Db.AddEmployeeAsync(Company, "Brian", 80000, "Operations", e => e.PaymentMethod = PaymentMethod.Mpesa);
        // Chege is paid weekly, so the monthly March and April runs leave him out and only the
        // week-10 run pays him.
        await Db.AddEmployeeAsync(Company, "Chege", 40000, "Operations", e => e.PayFrequency = PayFrequency.Weekly);
        // A flat 50 per employee, saved before any period is processed.
        Db.Db.CustomStatutoryRates.Add(new CustomStatutoryRate { Name = "NITA", Code = "NITA", CalculationType = CustomRateCalculationType.FlatAmount, EmployeeRate = 50, EffectiveFrom = new DateTime(2025, 1, 1), CreatedBy = "System" });
        await Db.Db.SaveChangesAsync();
        // Disbursed in February with 1000 a month, so the March and April runs can each take a
        // repayment.
        await Db.Get<ILoanService>().CreateLoanAsync(new Loan { EmployeeId = Amina.Id, LoanReference = "LN-1", LoanType = "Staff", PrincipalAmount = 12000, TenureMonths = 12, MonthlyRepayment = 1000, OutstandingBalance = 12000, DisbursementDate = new DateTime(2025, 2, 1), CreatedBy = "System" });
        // LeaveStart is a Tuesday, so the leave covers Tuesday and Wednesday, two working days;
        // the date pick skips a Tuesday when it or the next day matches a listed month-day pair.
        var leave = await Db.Get<ILeaveService>().ApplyLeaveAsync(new LeaveRecord { EmployeeId = Brian.Id, LeaveType = LeaveType.Annual, StartDate = LeaveStart, EndDate = LeaveStart.AddDays(1), Reason = "Rest", CreatedBy = "System" });
        await Db.Get<ILeaveService>().ApproveLeaveAsync(leave.Id, "admin");
        var payroll = Db.Get<IPayrollService>();
        // March and April are monthly; the weekly week-10 period also falls in March.
        March = await payroll.ProcessPayrollAsync((await payroll.CreatePayrollPeriodAsync(Company.Id, 2025, 3, PayFrequency.Monthly)).Id);
        April = await payroll.ProcessPayrollAsync((await payroll.CreatePayrollPeriodAsync(Company.Id, 2025, 4, PayFrequency.Monthly)).Id);
        MarchWeek = await payroll.ProcessPayrollAsync((await payroll.CreatePayrollPeriodAsync(Company.Id, 2025, 3, PayFrequency.Weekly, 10)).Id);
    }

    public Task DisposeAsync() { Db.Dispose(); return Task.CompletedTask; }

    /// <summary>
    /// Single per employee and period, matching one entry for each employee in a processed period.
    /// </summary>
    public PayrollEntry Entry(Employee employee, PayrollPeriod period) =>
        Db.Db.PayrollEntries.Single(e => e.EmployeeId == employee.Id && e.PayrollPeriodId == period.Id);
}

public class ReportTests : IClassFixture<ProcessedPayroll>
{
    private readonly ProcessedPayroll _p;
    /// <summary>
    /// xUnit hands every test in this class the one shared fixture.
    /// </summary>
    public ReportTests(ProcessedPayroll p) => _p = p;

    private static string Text(byte[] data) => Encoding.UTF8.GetString(data);
    /// <summary>
    /// Formats with the current culture, as the reports are expected to.
    /// </summary>
    private static string N2(decimal amount) => amount.ToString("N2");

    [Fact]
    public async Task Payroll_summary_and_register_show_each_entry_and_the_totals()
    {
        var a = _p.Entry(_p.Amina, _p.March);
        var b = _p.Entry(_p.Brian, _p.March);
        foreach (var text in new[] { Text(await _p.Reports.GeneratePayrollSummaryAsync(_p.March.Id)), Text(await _p.Reports.GeneratePayrollRegisterAsync(_p.March.Id)) })
        {
            Assert.Contains(N2(a.NetPay), text);
            // Totals cover only Amina and Brian, since the weekly Chege is not in the monthly
            // period.
            Assert.Contains(N2(a.NetPay + b.NetPay), text);
            Assert.Contains("Total Employees: 2", text);
        }
    }

    [Fact]
    public async Task Department_summary_gives_each_department_its_gross()
    {
        var text = Text(await _p.Reports.GenerateDepartmentSummaryAsync(_p.March.Id));
        // Each department shows one employee in March, as Chege's pay is not in the monthly
        // period.
        Assert.Matches(@"Finance\s+1\s+50,000\.00", text);
        Assert.Matches(@"Operations\s+1\s+80,000\.00", text);
    }

    [Fact]
    public async Task P9_sums_the_employees_months_of_the_year()
    {
        var text = Text(await _p.Reports.GenerateP9FormAsync(_p.Amina.Id, 2025));
        Assert.Contains("Mar", text);
        // The 2025 P9 shows March and April PAYE added together.
        Assert.Contains(N2(_p.Entry(_p.Amina, _p.March).PAYE + _p.Entry(_p.Amina, _p.April).PAYE), text);
    }

    [Fact]
    public async Task P10_takes_the_month_with_its_weekly_period_once()
    {
        var text = Text(await _p.Reports.GenerateP10ReportAsync(_p.Company.Id, 2025, 3));
        // P10 for March covers both the monthly period and weekly week 10, each counted once.
        var entries = _p.Db.Db.PayrollEntries.Where(e => e.PayrollPeriodId == _p.March.Id || e.PayrollPeriodId == _p.MarchWeek.Id).ToList();
        Assert.Contains(N2(entries.Sum(e => e.PAYE)), text);
        Assert.Contains(N2(entries.Sum(e => e.GrossPay)), text);
    }

    [Fact]
    public async Task SHIF_NSSF_and_housing_levy_reports_show_employee_and_employer_shares()
    {
        var a = _p.Entry(_p.Amina, _p.March);
        // Each statutory report shows the employee's and the employer's share added together.
        Assert.Contains(N2(a.SHIF + a.EmployerSHIF), Text(await _p.Reports.GenerateSHIFReportAsync(_p.March.Id)));
        Assert.Contains(N2(a.TotalNSSF + a.EmployerNSSF), Text(await _p.Reports.GenerateNSSFReportAsync(_p.March.Id)));
        Assert.Contains(N2(a.HousingLevy + a.EmployerHousingLevy), Text(await _p.Reports.GenerateHousingLevyReportAsync(_p.March.Id)));
    }

    [Fact]
    public async Task Bank_file_and_its_csv_hold_bank_transfer_employees_only()
    {
        var net = _p.Entry(_p.Amina, _p.March).NetPay;
        var text = Text(await _p.Reports.GenerateBankFileAsync(_p.March.Id));
        var csv = Text(await _p.Reports.GenerateBankFileCsvAsync(_p.March.Id));
        // Brian is paid by M-Pesa, so only Amina is on the bank file.
        Assert.Contains("Total Employees: 1", text);
        Assert.Contains(N2(net), text);
        Assert.DoesNotContain("Brian", text + csv);
        // A CSV row holds account, full name, net pay to two places, and a reference built from
        // year, month and employee number.
        Assert.Contains($"{_p.Amina.BankAccountNumber},Amina Otieno,{net:F2},SAL-202503-{_p.Amina.EmployeeNumber}", csv);
    }

    [Fact]
    public async Task All_payslips_of_a_period_are_one_page_per_entry()
    {
        var all = Text(await _p.Reports.GenerateAllPayslipsAsync(_p.March.Id));
        // Pages are split by form feeds, so two entries give two pieces with no trailing
        // separator.
        Assert.Equal(2, all.Split('\f').Length);
    }

    [Fact]
    public async Task Headcount_counts_employees_by_department_and_status()
    {
        var text = Text(await _p.Reports.GenerateHeadcountReportAsync(_p.Company.Id));
        // Operations holds Brian and Chege: 2 in the first and last columns and zero in the three
        // between.
        Assert.Matches(@"Operations\s+2\s+0\s+0\s+0\s+2", text);
    }

    [Fact]
    public async Task Leave_report_counts_the_approved_days()
    {
        var text = Text(await _p.Reports.GenerateLeaveReportAsync(_p.Company.Id, _p.LeaveStart.Year));
        Assert.Contains("Total leave records: 1", text);
        Assert.Matches(_p.Brian.EmployeeNumber + @"\s+Brian Otieno\s+2\b", text);
        // The row shows Brian's two approved days from LeaveStart to the next day.
        Assert.Contains($"Annual         {_p.LeaveStart:dd/MM/yyyy}  {_p.LeaveStart.AddDays(1):dd/MM/yyyy}       2", text);
    }

    [Fact]
    public async Task Loan_report_shows_the_balance_after_payroll_deductions()
    {
        var loan = _p.Db.Db.Loans.Single();
        var text = Text(await _p.Reports.GenerateLoanReportAsync(_p.Company.Id));
        // The report shows the loan's balance as stored after the payroll runs.
        Assert.Contains(N2(loan.OutstandingBalance), text);
    }

    [Fact]
    public async Task Variance_report_compares_the_two_periods()
    {
        var gross1 = _p.Db.Db.PayrollEntries.Where(e => e.PayrollPeriodId == _p.March.Id).AsEnumerable().Sum(e => e.GrossPay);
        var text = Text(await _p.Reports.GenerateVarianceReportAsync(_p.March.Id, _p.April.Id));
        Assert.Contains("March 2025 vs April 2025", text);
        // Dots in the amount are escaped so the regex matches them literally.
        Assert.Matches(@"Total Gross Pay\s+" + N2(gross1).Replace(".", @"\."), text);
    }

    [Fact]
    public async Task Custom_rate_report_lists_each_employees_amount()
    {
        var text = Text(await _p.Reports.GenerateCustomStatutoryRateReportAsync(_p.March.Id, "NITA"));
        Assert.Contains("Total Employees: 2", text);
        // The flat 50 for each of two employees makes 100.00.
        Assert.Contains("100.00", text);
    }

    [Fact]
    public async Task NSSF_footer_sums_its_rows_P10_declares_a_cross_month_week_once_and_bank_csv_quotes_fields()
    {
        using var db = await SeededDb.CreateAsync();
        var co = await db.AddCompanyAsync();
        // The comma in the name makes the bank CSV quote that field.
        var high = await db.AddEmployeeAsync(co, "Wairimu, Jane", 100000);
        var casual = await db.AddEmployeeAsync(co, "Kip", 40000, setup: e => e.PayFrequency = PayFrequency.Weekly);
        // A later NSSF version with a 72,000 upper limit: stored employer NSSF 4,320, the rows' 6% tiers 6,000.
        await db.Get<IStatutoryRateService>().SaveNSSFRateAsync(new NSSFRate { TierILimit = 8000, TierIILimit = 72000, EmployeeRateTierI = 6,
            EmployeeRateTierII = 6, EmployerRateTierI = 6, EmployerRateTierII = 6, EffectiveFrom = new DateTime(2025, 2, 1) });
        var payroll = db.Get<IPayrollService>();
        var march = await payroll.ProcessPayrollAsync((await payroll.CreatePayrollPeriodAsync(co.Id, 2025, 3)).Id);
        // Week 14 runs from Monday 31 March to Sunday 6 April.
        await payroll.ProcessPayrollAsync((await payroll.CreatePayrollPeriodAsync(co.Id, 2025, 3, PayFrequency.Weekly, 14)).Id);
        var reports = db.Get<IReportService>();

        // Row and footer figures: 480 + 3840 = 4320 for the employee, 480 + 5520 = 6000 for the
        // employer, 4320 + 6000 = 10320 in all.
        Assert.Matches(@"TOTAL\s+480\.00\s+3,840\.00\s+4,320\.00\s+480\.00\s+5,520\.00\s+6,000\.00\s+10,320\.00", Text(await reports.GenerateNSSFReportAsync(march.Id)));
        // Week 14 runs 31 March to 6 April and is declared in April's P10, not March's.
        Assert.DoesNotContain(casual.KRAPin, Text(await reports.GenerateP10ReportAsync(co.Id, 2025, 3)));
        Assert.Contains(casual.KRAPin, Text(await reports.GenerateP10ReportAsync(co.Id, 2025, 4)));

        // Under de-DE, decimals would use a comma; the CSV row is expected with a point, matching
        // the invariant format of net.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        var net = db.Db.PayrollEntries.Single(e => e.EmployeeId == high.Id).NetPay.ToString("F2", CultureInfo.InvariantCulture);
        Assert.Contains($"{high.BankAccountNumber},\"Wairimu, Jane Otieno\",{net},SAL-202503-{high.EmployeeNumber}", Text(await reports.GenerateBankFileCsvAsync(march.Id)));
    }

    [Fact]
    public async Task An_unknown_period_gives_the_empty_result()
    {
        // Unknown ids give an empty byte array rather than an exception.
        Assert.Empty(await _p.Reports.GeneratePayrollSummaryAsync(9999));
        Assert.Empty(await _p.Reports.GenerateP10ReportAsync(9999, 2025, 3));
    }
}
