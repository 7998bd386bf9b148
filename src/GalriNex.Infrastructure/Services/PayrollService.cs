/*
 * Runs the payroll period lifecycle: creating a period, processing it, then approving it, marking
 * it paid, reversing it or deleting it, with each step gated on the period's current status.
 * Processing reloads the period, wipes any earlier entries and loan repayments for it, and asks
 * the calculation service for one entry per employee. It also allocates each entry's loan
 * deduction across that employee's loans and stores the summed totals on the period. Approval and
 * reversal work as a pair: approval switches off one-off deductions, and reversal finds them again
 * by the approver name and exact approval timestamp. The file also builds next-year leave balances
 * at year end and keeps per-period attendance records.
 */
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using GalriNex.Application.Interfaces;
using GalriNex.Infrastructure.Data;
using System.Globalization;

namespace GalriNex.Infrastructure.Services;

/// <summary>
/// All methods share one injected context, so any call's SaveChangesAsync also writes whatever
/// other changes that context is tracking at the time.
/// </summary>
public class PayrollService : IPayrollService
{
    /// <summary>
    /// The single unit of work for every query and save below; ProcessPayrollAsync clears its
    /// change tracker before it starts.
    /// </summary>
    private readonly PayrollDbContext _context;
    /// <summary>
    /// Supplies the per-employee entry; ProcessPayrollAsync must call its LoadRatesForDateAsync
    /// before any CalculatePayrollForEmployee call.
    /// </summary>
    private readonly IPayrollCalculationService _calculationService;
    private readonly IEmployeeService _employeeService;

    public PayrollService(PayrollDbContext context, IPayrollCalculationService calculationService, IEmployeeService employeeService)
    {
        _context = context;
        _calculationService = calculationService;
        _employeeService = employeeService;
    }

    /// <summary>
    /// Shorthand that always creates a Monthly period with no week number.
    /// </summary>
    public async Task<PayrollPeriod> CreatePayrollPeriodAsync(int companyId, int year, int month)
    {
        return await CreatePayrollPeriodAsync(companyId, year, month, PayFrequency.Monthly);
    }

    /// <summary>
    /// For Monthly, year and month pick the calendar month. For Weekly and BiWeekly, weekNumber
    /// picks the block and month is stored only as given. The period is saved in Draft before it is
    /// returned.
    /// </summary>
    public async Task<PayrollPeriod> CreatePayrollPeriodAsync(int companyId, int year, int month, PayFrequency payFrequency, int? weekNumber = null)
    {
        // Only one Monthly period per month allowed
        if (payFrequency == PayFrequency.Monthly)
        {
            // The duplicate check and the insert are separate round trips, so the check only
            // catches periods that were already saved.
            var monthlyExists = await _context.PayrollPeriods.AnyAsync(p =>
                p.CompanyId == companyId && p.Year == year && p.Month == month
                && p.PayFrequency == PayFrequency.Monthly);
            if (monthlyExists)
                throw new InvalidOperationException($"Monthly payroll period for {CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(month)} {year} already exists.");
        }
        // For Weekly: only one WeekNumber allowed for the year
        else if (payFrequency == PayFrequency.Weekly || payFrequency == PayFrequency.BiWeekly)
        {
            // Checked before the date switch because both week-based cases dereference weekNumber
            // with the null-forgiving operator.
            if (weekNumber == null)
                throw new InvalidOperationException("Week number is required for weekly/bi-weekly payroll periods.");

            var weekExists = await _context.PayrollPeriods.AnyAsync(p =>
                p.CompanyId == companyId && p.Year == year && p.WeekNumber == weekNumber
                && p.PayFrequency == payFrequency);
            if (weekExists)
                throw new InvalidOperationException($"{payFrequency} payroll period for Week {weekNumber} of {year} already exists.");
        }

        // Calculate period dates based on pay frequency
        DateTime startDate, endDate;
        string periodName;
        // Any frequency other than Weekly or BiWeekly falls to the default branch and gets
        // calendar-month dates.
        switch (payFrequency)
        {
            case PayFrequency.Weekly:
                // Calculate the Monday of the requested week in the given year
                var jan1w = new DateTime(year, 1, 1);
                // Finds the Monday on or before 1 January. If 1 January is a Wednesday (3), 1 − 3
                // = −2, which is the Monday two days earlier in the previous year. If it is a
                // Sunday (0), the result is +1, which is pulled back to −6.
                int toMonW = (int)DayOfWeek.Monday - (int)jan1w.DayOfWeek;
                if (toMonW > 0) toMonW -= 7;
                // Week 1 starts on that Monday. With 1 January on a Wednesday, week 3 starts at −2
                // + 14 days, which is 13 January, and ends 6 days later on 19 January.
                startDate = jan1w.AddDays(toMonW + (weekNumber!.Value - 1) * 7);
                endDate = startDate.AddDays(6);
                periodName = $"Week {weekNumber} {year} (Casual/Weekly)";
                break;
            case PayFrequency.BiWeekly:
                var jan1 = new DateTime(year, 1, 1);
                int toMon = (int)DayOfWeek.Monday - (int)jan1.DayOfWeek;
                if (toMon > 0) toMon -= 7;
                // Here weekNumber counts two-week blocks from the same anchor Monday, so block 2
                // starts 14 days after block 1, and each block spans 14 days.
                startDate = jan1.AddDays(toMon + (weekNumber!.Value - 1) * 14);
                endDate = startDate.AddDays(13);
                periodName = $"Bi-Week {weekNumber} {year}";
                break;
            default:
                // Invalid month values make the DateTime constructor throw before anything is
                // saved.
                startDate = new DateTime(year, month, 1);
                // The month length is derived rather than looked up: for February in a leap year,
                // 1 March minus one day gives 29 February.
                endDate = startDate.AddMonths(1).AddDays(-1);
                var monthName = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(month);
                periodName = $"{monthName} {year}";
                break;
        }

        // New periods always start in Draft, which is the only status ProcessPayrollAsync and
        // DeletePayrollPeriodAsync both accept.
        var period = new PayrollPeriod
        {
            CompanyId = companyId,
            Year = year,
            Month = month,
            WeekNumber = weekNumber,
            PayFrequency = payFrequency,
            PeriodName = periodName,
            StartDate = startDate,
            EndDate = endDate,
            Status = PayrollStatus.Draft,
            CreatedBy = "System"
        };

        _context.PayrollPeriods.Add(period);
        // Saving assigns the period's Id, which callers need for processing and attendance.
        await _context.SaveChangesAsync();

        return period;
    }

    /// <summary>
    /// Repeatable recalculation of a Draft or Processing period. Earlier entries and loan
    /// repayments for the period are undone first. Entries are then rebuilt per employee and loan
    /// instalments reapplied, and the period ends in Processed with fresh totals. Several saves
    /// happen along the way, so a failure partway leaves the period in Processing with some steps
    /// already committed.
    /// </summary>
    public async Task<PayrollPeriod> ProcessPayrollAsync(int payrollPeriodId)
    {
        LicenseGuard.EnforceValidLicense();

        // Detaches everything the shared context tracked from earlier calls, so the period,
        // entries and loans below are read fresh from the database.
        _context.ChangeTracker.Clear();

        var period = await _context.PayrollPeriods
            .Include(p => p.PayrollEntries).ThenInclude(e => e.Details)
            .Include(p => p.Company)
            .FirstOrDefaultAsync(p => p.Id == payrollPeriodId)
            ?? throw new InvalidOperationException("Payroll period not found.");

        // Processing is accepted so a run that stopped after the early status save can be started
        // again.
        if (period.Status != PayrollStatus.Draft && period.Status != PayrollStatus.Processing)
            throw new InvalidOperationException($"Cannot process payroll in {period.Status} status.");

        // Mark the period as processing and save immediately so it shows up as
        // in-progress if the user navigates away or refreshes during calculation.
        period.Status = PayrollStatus.Processing;
        await _context.SaveChangesAsync();

        // Rates are chosen by the period's end date, so a rate change inside the period applies to
        // the whole period.
        await _calculationService.LoadRatesForDateAsync(period.EndDate);

        // Clear existing entries for recalculation — also remove their detail lines
        // which may not be cascade-deleted by the database FK constraint.
        if (period.PayrollEntries.Any())
        {
            // Load and delete detail lines explicitly before removing entries
            var allDetails = period.PayrollEntries.SelectMany(e => e.Details).ToList();
            if (allDetails.Count > 0)
                _context.PayrollEntryDetails.RemoveRange(allDetails);

            // Saved straight away so the old rows are gone before new entries for the same
            // employees are added.
            _context.PayrollEntries.RemoveRange(period.PayrollEntries);
            await _context.SaveChangesAsync();
        }

        // Reverse prior loan repayments made by this period (idempotent on reprocess).
        // Restore each affected loan's TotalRepaid/OutstandingBalance and re-open
        // any loan that this period closed before deleting the stale repayment rows.
        var priorRepayments = await _context.LoanRepayments
            .Include(r => r.Loan)
            .Where(r => r.PayrollPeriodId == payrollPeriodId)
            .ToListAsync();

        // Undoes each earlier instalment. For example, a PaidOff loan with TotalRepaid 3000,
        // balance 0 and a 1000 repayment from this period goes to 2000 repaid, 1000 outstanding,
        // and is Active again with no completion date.
        foreach (var rep in priorRepayments)
        {
            var loanToRestore = rep.Loan;
            loanToRestore.TotalRepaid -= rep.Amount;
            loanToRestore.OutstandingBalance += rep.Amount;
            if (loanToRestore.TotalRepaid < 0) loanToRestore.TotalRepaid = 0;
            if (loanToRestore.Status == LoanStatus.PaidOff
                && loanToRestore.OutstandingBalance > 0)
            {
                loanToRestore.Status = LoanStatus.Active;
                loanToRestore.CompletionDate = null;
            }
        }

        if (priorRepayments.Count > 0)
        {
            _context.LoanRepayments.RemoveRange(priorRepayments);
            await _context.SaveChangesAsync();
        }

        // Collected once per run and passed to every employee calculation.
        var publicHolidayDates = await GetPublicHolidayDatesAsync(period.StartDate, period.EndDate);

        // Employee selection, including which loans are loaded on each employee, is decided by the
        // employee service.
        var employees = await _employeeService.GetEmployeesForPayrollPeriodAsync(period.CompanyId, period.StartDate, period.EndDate, period.PayFrequency);

        // Re-attach the period entity so subsequent SaveChangesAsync calls can
        // update its summary totals without the entity being untracked.
        _context.PayrollPeriods.Attach(period);
        _context.Entry(period).State = EntityState.Modified;

        // Pull attendance records in bulk for O(1) per-employee lookup — avoids
        // an N+1 query loop inside CalculatePayrollForEmployee.
        var attendanceRecords = await _context.AttendanceRecords
            .Where(a => a.PayrollPeriodId == payrollPeriodId && a.IsActive)
            .ToDictionaryAsync(a => a.EmployeeId);

        // Falls back to 5 working days when no company value is available.
        var workDaysPerWeek = period.Company?.WorkDaysPerWeek ?? 5m;

        // Running sums across all entries; they replace the period totals at the end, so nothing
        // is carried over from an earlier run.
        decimal totalGross = 0, totalNet = 0, totalPAYE = 0, totalSHIF = 0, totalNSSF = 0, totalHousingLevy = 0;
        int employeeCount = 0;

        foreach (var employee in employees)
        {
            decimal? daysWorked = null;
            decimal? hoursWorked = null;

            // Attendance is keyed by employee; two active records for one employee in this period
            // would have made ToDictionaryAsync throw before this loop started.
            if (attendanceRecords.TryGetValue(employee.Id, out var attendance))
            {
                daysWorked = attendance.DaysWorked;
                // A zero or negative hours value is passed as null, the same as having no
                // attendance record at all.
                hoursWorked = attendance.HoursWorked > 0
                    ? attendance.HoursWorked
                    : null;
            }

            // The returned entry is not saved here; it is added to the context and saved with
            // everything else at the end of the run.
            var entry = _calculationService.CalculatePayrollForEmployee(
                employee, period, daysWorked, hoursWorked, publicHolidayDates, workDaysPerWeek);
            entry.CreatedBy = "System";
            _context.PayrollEntries.Add(entry);

            totalGross += entry.GrossPay;
            totalNet += entry.NetPay;
            totalPAYE += entry.PAYE;
            totalSHIF += entry.SHIF;
            totalNSSF += entry.TotalNSSF;
            totalHousingLevy += entry.HousingLevy;
            employeeCount++;

            // Apply loan repayments — oldest loans first
            if (entry.LoanRepayment > 0)
            {
                // Only loans that are active, in Active status and still owing are used, with the
                // earliest disbursement paid first.
                var activeLoans = employee.Loans
                    .Where(l => l.IsActive && l.Status == LoanStatus.Active && l.OutstandingBalance > 0)
                    .OrderBy(l => l.DisbursementDate)
                    .ToList();

                decimal remainingToDeduct = entry.LoanRepayment;
                foreach (var loan in activeLoans)
                {
                    if (remainingToDeduct <= 0) break;

                    // Each loan takes at most its monthly instalment, what is left to deduct, and
                    // its balance. With 5000 to deduct, older loan A (instalment 3000, balance
                    // 2000) takes 2000 and is paid off. Loan B (instalment 4000) then takes the
                    // remaining 3000.
                    decimal instalment = Math.Min(loan.MonthlyRepayment, remainingToDeduct);
                    instalment = Math.Min(instalment, loan.OutstandingBalance);

                    loan.TotalRepaid += instalment;
                    loan.OutstandingBalance -= instalment;

                    // Once a loan is fully repaid it is marked PaidOff. The reversal paths
                    // reopen it only while it is PaidOff and has a balance again.
                    if (loan.OutstandingBalance <= 0)
                    {
                        loan.OutstandingBalance = 0;
                        loan.Status = LoanStatus.PaidOff;
                        loan.CompletionDate = DateTime.Now;
                    }

                    // These rows, tagged with the period Id, are what both the reprocessing step
                    // and ReversePayrollAsync read to undo this allocation. Any amount left after
                    // the last loan is not recorded.
                    _context.LoanRepayments.Add(new LoanRepayment
                    {
                        LoanId = loan.Id,
                        PayrollPeriodId = payrollPeriodId,
                        Amount = instalment,
                        BalanceAfter = loan.OutstandingBalance,
                        RepaymentDate = DateTime.Now,
                        CreatedBy = "System"
                    });

                    remainingToDeduct -= instalment;
                }
            }
        }

        // Totals come from the entries created in this run, so an empty employee list leaves the
        // period Processed with all totals at zero.
        period.TotalEmployees = employeeCount;
        period.TotalGrossPay = totalGross;
        period.TotalNetPay = totalNet;
        period.TotalPAYE = totalPAYE;
        period.TotalSHIF = totalSHIF;
        period.TotalNSSF = totalNSSF;
        period.TotalHousingLevy = totalHousingLevy;
        period.Status = PayrollStatus.Processed;
        period.ProcessedDate = DateTime.Now;
        period.ProcessedBy = "System";

        // One save commits the new entries, loan balance changes, repayment rows and the period
        // summary together.
        await _context.SaveChangesAsync();

        return period;
    }

    /// <summary>
    /// Moves a Processed period to Approved and switches off every active non-recurring deduction
    /// belonging to an employee with an entry in the period.
    /// </summary>
    public async Task<PayrollPeriod> ApprovePayrollAsync(int payrollPeriodId, string approvedBy)
    {
        var period = await _context.PayrollPeriods
            .Include(p => p.PayrollEntries)
            .FirstOrDefaultAsync(p => p.Id == payrollPeriodId)
            ?? throw new InvalidOperationException("Payroll period not found.");

        if (period.Status != PayrollStatus.Processed)
            throw new InvalidOperationException("Only processed payrolls can be approved.");

        period.Status = PayrollStatus.Approved;
        period.ApprovedDate = DateTime.Now;
        period.ApprovedBy = approvedBy;

        // Deactivate one-off deductions after approval so they don't repeat next period
        var employeeIds = period.PayrollEntries.Select(e => e.EmployeeId).ToList();
        if (employeeIds.Count > 0)
        {
            // The filter is by employee only, so any active one-off deduction these employees hold
            // is switched off, whichever period it was meant for.
            var oneOffDeductions = await _context.EmployeeDeductions
                .Where(d => employeeIds.Contains(d.EmployeeId)
                    && d.IsActive
                    && !d.IsRecurring)
                .ToListAsync();

            foreach (var deduction in oneOffDeductions)
            {
                deduction.IsActive = false;
                // The exact approval timestamp and approver are stamped here because
                // ReversePayrollAsync uses equality on both to find these deductions again.
                deduction.UpdatedAt = period.ApprovedDate;
                deduction.UpdatedBy = approvedBy;
            }
        }

        await _context.SaveChangesAsync();

        return period;
    }

    /// <summary>
    /// Final step of the lifecycle: an Approved period becomes Paid, and ReversePayrollAsync
    /// refuses any period in that status.
    /// </summary>
    public async Task<PayrollPeriod> MarkAsPaidAsync(int payrollPeriodId, string paidBy)
    {
        var period = await _context.PayrollPeriods.FindAsync(payrollPeriodId)
            ?? throw new InvalidOperationException("Payroll period not found.");

        if (period.Status != PayrollStatus.Approved)
            throw new InvalidOperationException("Only approved payrolls can be marked as paid.");

        period.Status = PayrollStatus.Paid;
        period.PayDate = DateTime.Now;
        period.UpdatedAt = DateTime.Now;
        period.UpdatedBy = paidBy;

        await _context.SaveChangesAsync();

        return period;
    }

    /// <summary>
    /// Returns a Processing, Processed or Approved period to Draft. It reactivates the deductions
    /// its approval switched off, undoes its loan repayments and removes its entries, all in one
    /// save at the end.
    /// </summary>
    public async Task ReversePayrollAsync(int payrollPeriodId, string reversedBy)
    {
        var period = await _context.PayrollPeriods
            .Include(p => p.PayrollEntries).ThenInclude(e => e.Details)
            .FirstOrDefaultAsync(p => p.Id == payrollPeriodId)
            ?? throw new InvalidOperationException("Payroll period not found.");

        // Paid and Draft are rejected; every other status may be reversed.
        if (period.Status == PayrollStatus.Paid)
            throw new InvalidOperationException("Cannot reverse a paid payroll.");

        if (period.Status == PayrollStatus.Draft)
            throw new InvalidOperationException("Cannot reverse a payroll that is already in Draft status.");

        // Reactivate one-off deductions that were auto-deactivated during approval
        var employeeIds = period.PayrollEntries.Select(e => e.EmployeeId).ToList();
        if (employeeIds.Count > 0 && period.Status == PayrollStatus.Approved)
        {
            // Only deductions still carrying this approval's exact UpdatedBy and UpdatedAt match.
            // A deduction edited after approval no longer matches and stays inactive.
            var deactivatedOneOffs = await _context.EmployeeDeductions
                .Where(d => employeeIds.Contains(d.EmployeeId)
                    && !d.IsActive
                    && !d.IsRecurring
                    && d.UpdatedBy == period.ApprovedBy
                    && d.UpdatedAt == period.ApprovedDate) // only those deactivated during this approval
                .ToListAsync();

            foreach (var deduction in deactivatedOneOffs)
            {
                deduction.IsActive = true;
                deduction.UpdatedAt = DateTime.Now;
                deduction.UpdatedBy = reversedBy;
            }
        }

        // Reverse loan repayments made by this period (reverses TotalRepaid/OutstandingBalance on each loan)
        var loanRepayments = await _context.LoanRepayments
            .Include(r => r.Loan)
            .Where(r => r.PayrollPeriodId == payrollPeriodId)
            .ToListAsync();

        // Same restoration as in ProcessPayrollAsync: the amount is moved back to the balance, and
        // a PaidOff loan with a balance again is reopened.
        foreach (var rep in loanRepayments)
        {
            var loan = rep.Loan;
            loan.TotalRepaid -= rep.Amount;
            loan.OutstandingBalance += rep.Amount;
            if (loan.TotalRepaid < 0) loan.TotalRepaid = 0;

            // If the loan had been completed by this repayment, re-open it
            if (loan.Status == LoanStatus.PaidOff && loan.OutstandingBalance > 0)
            {
                loan.Status = LoanStatus.Active;
                loan.CompletionDate = null;
            }
        }

        // Repayment rows are removed with the rest of the reversal so a later processing run finds
        // none to undo.
        if (loanRepayments.Count > 0)
            _context.LoanRepayments.RemoveRange(loanRepayments);

        // Reset status back to Draft and clear processing metadata
        period.Status = PayrollStatus.Draft;
        period.ProcessedDate = null;
        period.ProcessedBy = null;
        period.ApprovedDate = null;
        period.ApprovedBy = null;

        // Reset totals
        period.TotalEmployees = 0;
        period.TotalGrossPay = 0;
        period.TotalNetPay = 0;
        period.TotalPAYE = 0;
        period.TotalSHIF = 0;
        period.TotalNSSF = 0;
        period.TotalHousingLevy = 0;

        // Remove all payroll entries and their detail lines
        var allDetails = period.PayrollEntries.SelectMany(e => e.Details).ToList();
        if (allDetails.Count > 0)
            _context.PayrollEntryDetails.RemoveRange(allDetails);

        _context.PayrollEntries.RemoveRange(period.PayrollEntries);

        // Deductions, loans, repayments, entries and the reset period are all committed together.
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Only Draft periods can be removed; detail lines are deleted explicitly before their entries
    /// and the period.
    /// </summary>
    public async Task DeletePayrollPeriodAsync(int payrollPeriodId)
    {
        var period = await _context.PayrollPeriods
            .Include(p => p.PayrollEntries).ThenInclude(e => e.Details)
            .FirstOrDefaultAsync(p => p.Id == payrollPeriodId)
            ?? throw new InvalidOperationException("Payroll period not found.");

        if (period.Status != PayrollStatus.Draft)
            throw new InvalidOperationException("Only Draft payroll periods can be deleted. Reverse the payroll first if needed.");

        // Delete all payroll entries and their detail lines
        if (period.PayrollEntries.Any())
        {
            var allDetails = period.PayrollEntries.SelectMany(e => e.Details).ToList();
            if (allDetails.Count > 0)
                _context.PayrollEntryDetails.RemoveRange(allDetails);

            _context.PayrollEntries.RemoveRange(period.PayrollEntries);
        }

        _context.PayrollPeriods.Remove(period);
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Returns null when the Id does not exist; entries come with each employee's department and
    /// designation.
    /// </summary>
    public async Task<PayrollPeriod> GetPayrollPeriodAsync(int payrollPeriodId)
    {
        return await _context.PayrollPeriods
            .Include(p => p.PayrollEntries)
                .ThenInclude(e => e.Employee)
                    .ThenInclude(emp => emp.Department)
            .Include(p => p.PayrollEntries)
                .ThenInclude(e => e.Employee)
                    .ThenInclude(emp => emp.Designation)
            .FirstOrDefaultAsync(p => p.Id == payrollPeriodId);
    }

    /// <summary>
    /// Sorted newest year first, then by month descending; weekly periods in the same month keep no
    /// defined order between them.
    /// </summary>
    public async Task<IEnumerable<PayrollPeriod>> GetPayrollPeriodsAsync(int companyId, int? year = null)
    {
        var query = _context.PayrollPeriods.Where(p => p.CompanyId == companyId);

        if (year.HasValue)
        {
            query = query.Where(p => p.Year == year.Value);
        }

        return await query.OrderByDescending(p => p.Year)
                          .ThenByDescending(p => p.Month)
                          .ToListAsync();
    }

    /// <summary>
    /// Ordered by employee number, with department, designation and detail lines loaded for
    /// display.
    /// </summary>
    public async Task<IEnumerable<PayrollEntry>> GetPayrollEntriesAsync(int payrollPeriodId)
    {
        return await _context.PayrollEntries
            .Include(e => e.Employee)
                .ThenInclude(emp => emp.Department)
            .Include(e => e.Employee)
                .ThenInclude(emp => emp.Designation)
            .Include(e => e.Details)
            .Where(e => e.PayrollPeriodId == payrollPeriodId)
            .OrderBy(e => e.Employee.EmployeeNumber)
            .ToListAsync();
    }

    /// <summary>
    /// Loads everything a single payslip view needs, including the employee's company and the
    /// period; returns null if the Id does not exist.
    /// </summary>
    public async Task<PayrollEntry> GetPayrollEntryAsync(int entryId)
    {
        return await _context.PayrollEntries
            .Include(e => e.Employee)
                .ThenInclude(emp => emp.Department)
            .Include(e => e.Employee)
                .ThenInclude(emp => emp.Designation)
            .Include(e => e.Employee)
                .ThenInclude(emp => emp.Company)
            .Include(e => e.PayrollPeriod)
            .Include(e => e.Details)
            .FirstOrDefaultAsync(e => e.Id == entryId);
    }

    /// <summary>
    /// Looks up by employee and period instead of entry Id; returns null when that employee has no
    /// entry in the period.
    /// </summary>
    public async Task<PayrollEntry> GetEmployeePayrollEntry(int employeeId, int payrollPeriodId)
    {
        return await _context.PayrollEntries
            .Include(e => e.Employee)
            .Include(e => e.PayrollPeriod)
            .Include(e => e.Details)
            .FirstOrDefaultAsync(e => e.EmployeeId == employeeId && e.PayrollPeriodId == payrollPeriodId);
    }

    /// <summary>
    /// Finalises December payroll and creates LeaveBalance opening balances for the next year.
    /// Must be called after all monthly payroll periods for the year have been processed.
    /// 
    /// For each active employee:
    ///   - Carry forward = unused annual leave balance from current year (capped at entitlement)
    ///   - New year opening balance = entitlement pro-rated for months worked in that year
    /// </summary>
    public async Task YearEndProcessingAsync(int companyId, int year, string processedBy)
    {
        // The current year is allowed; only a future year is rejected.
        if (year > DateTime.Now.Year)
            throw new InvalidOperationException($"Cannot run year-end processing for {year}. The year has not yet ended.");

        // All December payroll must be processed before year-end
        var monthlyPeriods = await _context.PayrollPeriods
            .Where(p => p.CompanyId == companyId && p.Year == year && p.PayFrequency == PayFrequency.Monthly)
            .ToListAsync();

        // Uses the numeric order of PayrollStatus, so any status whose value is at least Processed
        // counts as done.
        var processedMonths = monthlyPeriods
            .Where(p => p.Status >= PayrollStatus.Processed)
            .Select(p => p.Month)
            .Distinct()
            .OrderBy(m => m)
            .ToList();

        // December (month 12) must definitely be processed
        if (!processedMonths.Contains(12))
        {
            // Only December is enforced; the list of other processed months appears only in this
            // error text.
            throw new InvalidOperationException(
                $"December {year} payroll has not been processed yet. " +
                $"Please process all payroll periods before running year-end. " +
                $"Processed months: {(processedMonths.Count > 0 ? string.Join(", ", processedMonths.Select(m => CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedMonthName(m))) : "None")}.");
        }

        int nextYear = year + 1;

        // Only active employees automatically receive next-year balances.
        var employees = await _context.Employees
            .Where(e => e.CompanyId == companyId && e.IsActive && e.EmploymentStatus == EmploymentStatus.Active)
            .ToListAsync();

        // With at least one employee guaranteed, the check after the loop can tell "all skipped"
        // apart from "nothing to do".
        if (employees.Count == 0)
            throw new InvalidOperationException("No active employees found for this company.");

        int created = 0;
        int skipped = 0;

        // Each employee needs two queries, one for next year's balance and one for this year's.
        foreach (var employee in employees)
        {
            // Skip if balance already exists for next year
            var existingNextYear = await _context.LeaveBalances
                .FirstOrDefaultAsync(lb => lb.EmployeeId == employee.Id && lb.Year == nextYear);

            // An existing next-year balance is left untouched, so running this method again never
            // overwrites balances.
            if (existingNextYear != null)
            {
                skipped++;
                continue;
            }

            // Calculate carry-forward: unused annual leave from current year, capped at entitlement
            var currentBalance = await _context.LeaveBalances
                .FirstOrDefaultAsync(lb => lb.EmployeeId == employee.Id && lb.Year == year);

            decimal carryForward = 0;

            if (currentBalance != null)
            {
                // Include effective carry-forward received this year so it rolls forward correctly
                var availableThisYear = currentBalance.AnnualAccrued + currentBalance.EffectiveCarryForward - currentBalance.AnnualUsed;
                // Example: accrued 21, carried in 5, used 10 gives 16 available, capped at
                // entitlement 21, so 16 carries. If 30 days were used, −4 is raised to 0. If 25
                // were available, only 21 carries.
                carryForward = Math.Min(
                    Math.Max(0, availableThisYear),
                    currentBalance.AnnualEntitlement);
            }

            // Pro-rate months worked for next year:
            // If hired before next year, they work all 12 months.
            // If hired during next year, start counting from their joining month.
            int monthsWorkedNextYear = 12;
            // Joining in April of the next year gives 12 − 4 + 1 = 9 months; any other joining
            // year counts as all 12.
            if (employee.DateOfJoining.Year == nextYear)
            {
                monthsWorkedNextYear = 12 - employee.DateOfJoining.Month + 1;
            }

            // AddMonths(18) from 31 December lands on 30 June two years later, because the day is
            // clamped to June's length. A zero carry-forward gets no expiry.
            var newBalance = new LeaveBalance
            {
                EmployeeId = employee.Id,
                Year = nextYear,
                CompletedMonths = monthsWorkedNextYear,
                CarryForward = carryForward,
                // Carry-forward is valid for 18 months from December 31st of its origin year.
                CarryForwardExpiry = carryForward > 0 ? new DateTime(year, 12, 31).AddMonths(18) : null,
                CreatedBy = processedBy
            };

            _context.LeaveBalances.Add(newBalance);
            created++;
        }

        // Because at least one employee exists, this throws whenever every employee was skipped,
        // and nothing is saved.
        if (created == 0 && skipped > 0)
            throw new InvalidOperationException(
                $"Year-end processing for {year} has already been completed. " +
                $"All {skipped} employee(s) already have {nextYear} leave balances.");

        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Merges one-off holidays in the range with recurring month/day holidays projected into every
    /// year the range touches; the HashSet drops dates found by both queries.
    /// </summary>
    private async Task<IEnumerable<DateTime>> GetPublicHolidayDatesAsync(DateTime startDate, DateTime endDate)
    {
        var dates = new HashSet<DateTime>();

        // Get holidays dated within the range
        var holidays = await _context.PublicHolidays
            .Where(h => h.IsActive && h.Date >= startDate && h.Date <= endDate)
            .ToListAsync();

        foreach (var holiday in holidays)
        {
            // Time parts are stripped so a holiday stored with a time still matches whole calendar
            // dates.
            dates.Add(holiday.Date.Date);
        }

        // Get recurring holidays and calculate for the year(s) in the range
        var recurringHolidays = await _context.PublicHolidays
            .Where(h => h.IsActive && h.IsRecurring && h.RecurringMonth.HasValue && h.RecurringDay.HasValue)
            .ToListAsync();

        // A week that crosses into January spans two years, so a recurring 1 January holiday is
        // projected for both years and only the in-range one is kept.
        for (int year = startDate.Year; year <= endDate.Year; year++)
        {
            foreach (var holiday in recurringHolidays)
            {
                try
                {
                    // A 29 February entry is valid only in leap years; in other years the
                    // constructor throws and that year is skipped.
                    var holidayDate = new DateTime(year, holiday.RecurringMonth!.Value, holiday.RecurringDay!.Value);
                    if (holidayDate >= startDate && holidayDate <= endDate)
                    {
                        dates.Add(holidayDate);
                    }
                }
                catch (ArgumentOutOfRangeException)
                {
                    // Invalid date like Feb 30 — skip silently.
                    // This can happen if a date was entered incorrectly in Public Holidays setup.
                }
            }
        }

        return dates;
    }

    // Attendance Record Methods

    public async Task<IEnumerable<AttendanceRecord>> GetAttendanceRecordsAsync(int payrollPeriodId)
    {
        // Inactive records are excluded here and in processing, so they have no effect on pay.
        return await _context.AttendanceRecords
            .Include(a => a.Employee)
            .Where(a => a.PayrollPeriodId == payrollPeriodId && a.IsActive)
            .OrderBy(a => a.Employee.EmployeeNumber)
            .ToListAsync();
    }

    public async Task SaveAttendanceRecordAsync(AttendanceRecord record)
    {
        // The upsert key is employee plus period regardless of IsActive, so saving over an
        // inactive record updates it but does not reactivate it.
        var existing = await _context.AttendanceRecords
            .FirstOrDefaultAsync(a => a.EmployeeId == record.EmployeeId && a.PayrollPeriodId == record.PayrollPeriodId);

        if (existing != null)
        {
            existing.DaysWorked = record.DaysWorked;
            existing.HoursWorked = record.HoursWorked;
            existing.Notes = record.Notes;
            existing.UpdatedAt = DateTime.Now;
        }
        else
        {
            record.CreatedBy = "System";
            _context.AttendanceRecords.Add(record);
        }

        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Removes the row permanently; an unknown Id is ignored without error.
    /// </summary>
    public async Task DeleteAttendanceRecordAsync(int attendanceRecordId)
    {
        var record = await _context.AttendanceRecords.FindAsync(attendanceRecordId);
        if (record != null)
        {
            _context.AttendanceRecords.Remove(record);
            await _context.SaveChangesAsync();
        }
    }

    // Casual/Weekly Employee Methods

    public async Task<IEnumerable<Employee>> GetCasualEmployeesForPeriodAsync(int companyId, DateTime periodStart, DateTime periodEnd, PayFrequency payFrequency)
    {
        // Get all Hourly and Daily employees matching the selected group
        // For each employee: include if they joined on/before the period end
        //   AND they are still active OR were terminated within/after the period start
        return await _context.Employees
            .Where(e => e.CompanyId == companyId
                && e.PayFrequency == payFrequency
                && (e.PayRateType == PayRateType.Hourly || e.PayRateType == PayRateType.Daily)
                && e.DateOfJoining.Date <= periodEnd.Date
                && (e.EmploymentStatus == EmploymentStatus.Active
                    || (e.DateOfTermination != null && e.DateOfTermination!.Value.Date >= periodStart.Date)))
            .OrderBy(e => e.EmployeeNumber)
            .ToListAsync();
    }

    /// <summary>
    /// The employee count uses the same filters as GetCasualEmployeesForPeriodAsync. The attended
    /// count covers every active record in the period with days above zero, whichever employee it
    /// belongs to.
    /// </summary>
    public async Task<(int TotalCasualEmployees, int EmployeesMarkedAttended)> GetAttendanceStatusAsync(int payrollPeriodId, int companyId, DateTime periodStart, DateTime periodEnd, PayFrequency payFrequency)
    {
        // Count employees matching the period criteria
        var totalEmployees = await _context.Employees
            .CountAsync(e => e.CompanyId == companyId
                && e.PayFrequency == payFrequency
                && (e.PayRateType == PayRateType.Hourly || e.PayRateType == PayRateType.Daily)
                && e.DateOfJoining.Date <= periodEnd.Date
                && (e.EmploymentStatus == EmploymentStatus.Active
                    || (e.DateOfTermination != null && e.DateOfTermination!.Value.Date >= periodStart.Date)));

        // Count how many have entered days > 0
        var enteredDays = await _context.AttendanceRecords
            .CountAsync(a => a.PayrollPeriodId == payrollPeriodId && a.IsActive && a.DaysWorked > 0);

        // Callers can compare the two counts to see how many casual employees still lack days
        // worked.
        return (totalEmployees, enteredDays);
    }
}
