/*
 * Drives the leave service on a fresh seeded database as the leave view model does: applying with
 * counts of working days, each refusal rule, approving, rejecting, correcting and cancelling with
 * their effect on the yearly balance, recorded absence reaching payroll, initialising balances,
 * and keeping public holidays. Dates are anchored on Monday, the first Monday of March next year,
 * so requests are in the future and inside the allowed range whenever the suite runs. Apply always
 * sends TotalDays as 0, so every day count asserted is worked out by the service. StartAsync
 * returns the database undisposed, and each test disposes it with a discard using.
 */
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;

namespace GalriNex.Tests;

/// <summary>The leave jobs as LeaveViewModel starts them, through LeaveService on a seeded database.</summary>
public class LeaveTests
{
    // The first Monday of March next year: always bookable, and no seeded holiday falls in March.
    private static readonly DateTime Monday = FirstMonday(new DateTime(DateTime.Today.Year + 1, 3, 1));

    /// <summary>
    /// Moves forward 0 to 6 days to the Monday on or after d. For a Thursday (4), (1 - 4 + 7) % 7 =
    /// 4 days on. The + 7 keeps the left operand non-negative, because C#'s % would otherwise
    /// return a negative remainder.
    /// </summary>
    private static DateTime FirstMonday(DateTime d) => d.AddDays(((int)DayOfWeek.Monday - (int)d.DayOfWeek + 7) % 7);

    /// <summary>Applies as LeaveViewModel does, from start to start + days.</summary>
    private static Task<LeaveRecord> Apply(ILeaveService leave, Employee e, LeaveType type, DateTime start, int days) =>
        leave.ApplyLeaveAsync(new LeaveRecord { EmployeeId = e.Id, LeaveType = type, StartDate = start, EndDate = start.AddDays(days), TotalDays = 0, Reason = "r" });

    /// <summary>
    /// Fails the test unless the call throws exactly InvalidOperationException, and returns its
    /// message for comparison.
    /// </summary>
    private static async Task<string> Err(Func<Task> call) => (await Assert.ThrowsAsync<InvalidOperationException>(call)).Message;

    /// <summary>
    /// The caller owns the returned database and must dispose it.
    /// </summary>
    private static async Task<(SeededDb, Company, ILeaveService)> StartAsync()
    {
        var db = await SeededDb.CreateAsync();
        return (db, await db.AddCompanyAsync(), db.Get<ILeaveService>());
    }

    /// <summary>A holiday on the Wednesday of the first week, added as a dated (not recurring) one.</summary>
    private static Task<PublicHoliday> AddWednesdayHoliday(ILeaveService leave) =>
        leave.AddPublicHolidayAsync(new PublicHoliday { Date = Monday.AddDays(2), Name = "Company Day" });

    /// <summary>
    /// Working days drop weekend days and holidays according to the company's WorkDaysPerWeek,
    /// which is read from the database when each application is made.
    /// </summary>
    [Fact]
    public async Task Apply_counts_working_days_without_weekend_and_holiday_by_company_week()
    {
        var (db, company, leave) = await StartAsync();
        // The discard using disposes the database when the test ends.
        using var _ = db;
        var wanjiru = await db.AddEmployeeAsync(company, "Wanjiru", 60000m);
        var kamau = await db.AddEmployeeAsync(company, "Kamau", 60000m);
        await AddWednesdayHoliday(leave);

        // Monday to the Friday of the next week: 12 days, 10 weekdays, less the Wednesday holiday.
        var applied = await Apply(leave, wanjiru, LeaveType.Annual, Monday, 11);
        // New requests start as Pending, and the counted range includes EndDate.
        Assert.Equal((9, LeaveStatus.Pending), (applied.TotalDays, applied.Status));

        // A six-day week also counts the Saturday: 11 days less the holiday.
        company.WorkDaysPerWeek = 6;
        // The change must be saved, because the service reads the work week from the database.
        await db.Db.SaveChangesAsync();
        Assert.Equal(10, (await Apply(leave, kamau, LeaveType.Annual, Monday, 11)).TotalDays);

        var pending = await leave.GetPendingLeavesAsync(company.Id);
        // Pending requests come back in the order they were applied, with Employee loaded.
        Assert.Equal(new[] { "Wanjiru", "Kamau" }, pending.Select(l => l.Employee!.FirstName));

        // Across New Year on a seven-day week: 30 December to 2 January less New Year's Day.
        company.WorkDaysPerWeek = 7;
        await db.Db.SaveChangesAsync();
        // New Year's Day belongs to the following year, so the holiday lookup covers a range that
        // crosses a year boundary.
        Assert.Equal(3, (await Apply(leave, kamau, LeaveType.Annual, new DateTime(Monday.Year, 12, 30), 3)).TotalDays);
    }

    /// <summary>
    /// Each refused request throws before anything is saved. The checks cover gender, date limits
    /// per leave type, a Sunday or holiday start, and the remaining balance.
    /// </summary>
    [Fact]
    public async Task Apply_refuses_by_gender_balance_dates_sunday_and_holiday_start()
    {
        var (db, company, leave) = await StartAsync();
        using var _ = db;
        var male = await db.AddEmployeeAsync(company, "Otieno", 50000m);
        var female = await db.AddEmployeeAsync(company, "Akinyi", 50000m, setup: e => e.Gender = Gender.Female);
        await AddWednesdayHoliday(leave);

        // Wraps Apply so that each case returns the refusal message.
        Task<string> Refused(Employee e, LeaveType type, DateTime start, int days) => Err(() => Apply(leave, e, type, start, days));

        var t = DateTime.Today;
        // The maternity request is refused on gender before its length or balance matters.
        Assert.Equal("Male employees cannot apply for maternity leave.", await Refused(male, LeaveType.Maternity, Monday, 89));
        Assert.Equal("Female employees cannot apply for paternity leave.", await Refused(female, LeaveType.Paternity, Monday, 13));
        // StartsWith is used because the messages go on after their first sentence.
        Assert.StartsWith("Leave start date cannot be in the past.", await Refused(male, LeaveType.Annual, t.AddDays(-1), 1));
        // The latest allowed start is 31 December of next year, and the message prints that limit
        // as dd/MM/yyyy. A start in January two years on is past it.
        Assert.StartsWith($"Leave start date cannot be beyond {new DateTime(t.Year + 1, 12, 31):dd/MM/yyyy}.", await Refused(male, LeaveType.Annual, new DateTime(t.Year + 2, 1, 4), 1));
        // Sick leave may only be backdated, so next March is refused. A days value of 0 makes a
        // one-day request.
        Assert.StartsWith("Sick leave cannot be applied for future dates.", await Refused(male, LeaveType.Sick, Monday, 0));
        // Thirty-one days back is one day past the 30-day limit for sick leave.
        Assert.StartsWith("Sick leave start date cannot be more than 30 days", await Refused(male, LeaveType.Sick, t.AddDays(-31), 1));
        // An absence starting today ends tomorrow, which is in the future.
        Assert.StartsWith("Absence end date cannot be in the future.", await Refused(male, LeaveType.Absence, t, 1));
        // Ninety-one days back is one past the 90-day limit for absence.
        Assert.StartsWith("Absence start date cannot be more than 90 days", await Refused(male, LeaveType.Absence, t.AddDays(-91), 1));
        // Monday minus one day is the preceding Sunday.
        Assert.StartsWith("Leave cannot start on a Sunday.", await Refused(male, LeaveType.Annual, Monday.AddDays(-1), 1));
        // Monday plus two days is the Wednesday holiday, and the message names it.
        Assert.StartsWith("Leave cannot start on a public holiday (Company Day,", await Refused(male, LeaveType.Annual, Monday.AddDays(2), 1));
        // Five weeks less the holiday is 24 working days against the 21-day entitlement.
        Assert.StartsWith("Insufficient Annual leave balance. Requested: 24 day(s), Remaining: 21", await Refused(male, LeaveType.Annual, Monday, 32));
        // Maternity counts calendar days: 91 days is one more than the 90 entitled.
        Assert.StartsWith("Insufficient Maternity leave balance. Requested: 91", await Refused(female, LeaveType.Maternity, Monday, 90));
        // None of the refused requests left a record.
        Assert.Empty(db.Db.LeaveRecords);
    }

    /// <summary>
    /// Only approved days count against the balance. Rejecting keeps the reason; correcting
    /// recounts days and gives the difference back; cancelling leave that has not started returns
    /// all of it.
    /// </summary>
    [Fact]
    public async Task Approve_uses_balance_reject_keeps_reason_correct_and_cancel_give_days_back()
    {
        var (db, company, leave) = await StartAsync();
        using var _ = db;
        var emp = await db.AddEmployeeAsync(company, "Njeri", 70000m);
        await AddWednesdayHoliday(leave);
        var year = Monday.Year;

        var first = await Apply(leave, emp, LeaveType.Annual, Monday, 11);
        // Monday plus 21 is the Monday three weeks on. That request runs to Friday, 5 working
        // days.
        var second = await Apply(leave, emp, LeaveType.Annual, Monday.AddDays(21), 4);
        await leave.ApproveLeaveAsync(first.Id, "HR");
        var balance = (await leave.GetLeaveBalanceAsync(emp.Id, year))!;
        // The 9 approved days leave 12 of 21. The second request is still pending and is not
        // counted.
        Assert.Equal((9m, 12m), (balance.AnnualUsed, balance.AnnualBalance));

        var rejected = await leave.RejectLeaveAsync(second.Id, "HR", "Rejected by admin");
        Assert.Equal((LeaveStatus.Rejected, "Rejected by admin"), (rejected.Status, rejected.RejectionReason));
        // balance is the tracked entity loaded above, so a change made by the rejection through
        // the same context would show here.
        Assert.Equal(9m, balance.AnnualUsed);
        // Clearing the tracker stops the correction from working on stale tracked copies.
        db.Db.ChangeTracker.Clear();

        // Monday to Thursday less the Wednesday holiday is 3 days: 6 come back.
        var corrected = await leave.CorrectLeaveRecordAsync(first.Id, Monday, Monday.AddDays(3), "Returned early", "HR");
        // The correction keeps status Approved, stores the recounted 3 days, and puts the reason
        // in CancellationReason.
        Assert.Equal((3, LeaveStatus.Approved, "Returned early"), (corrected.TotalDays, corrected.Status, corrected.CancellationReason));
        balance = (await leave.GetLeaveBalanceAsync(emp.Id, year))!;
        // Used days drop from 9 to the corrected 3.
        Assert.Equal(3m, balance.AnnualUsed);

        // Leave not yet started gives all its days back on cancelling.
        var cancelled = await leave.CancelLeaveAsync(first.Id, "HR", "Cancelled by admin");
        // Cancelling keeps the record's TotalDays at 3 and only changes its status.
        Assert.Equal((LeaveStatus.Cancelled, 3), (cancelled.Status, cancelled.TotalDays));
        db.Db.ChangeTracker.Clear();
        balance = (await leave.GetLeaveBalanceAsync(emp.Id, year))!;
        // All 3 days return, giving back the full 21-day entitlement.
        Assert.Equal((0m, 21m), (balance.AnnualUsed, balance.AnnualBalance));
    }

    [Fact]
    public async Task Approval_rechecks_the_balance_and_takes_only_pending_requests()
    {
        var (db, company, leave) = await StartAsync();
        using var _ = db;
        var emp = await db.AddEmployeeAsync(company, "Wambui", 60000m);

        // Two requests of 15 working days each pass against the 21-day balance while pending.
        var first = await Apply(leave, emp, LeaveType.Annual, Monday, 18);
        // Monday plus 35 starts five weeks later, well clear of the first range. Each span from a
        // Monday to 18 days on ends on a Friday.
        var second = await Apply(leave, emp, LeaveType.Annual, Monday.AddDays(35), 18);
        await leave.ApproveLeaveAsync(first.Id, "HR");
        // Approval rechecks the balance: 21 - 15 approved leaves 6, which is less than the 15
        // requested.
        Assert.Equal("Insufficient Annual leave balance. Requested: 15 day(s), Remaining: 6 day(s).", await Err(() => leave.ApproveLeaveAsync(second.Id, "HR")));

        // A request that is already approved can be neither approved again nor rejected.
        Assert.Equal("Only pending leave can be approved.", await Err(() => leave.ApproveLeaveAsync(first.Id, "HR")));
        Assert.Equal("Only pending leave can be rejected.", await Err(() => leave.RejectLeaveAsync(first.Id, "HR", "x")));
        db.Db.ChangeTracker.Clear();
        // The refused approval left the used days at 15.
        Assert.Equal(15m, (await leave.GetLeaveBalanceAsync(emp.Id, Monday.Year))!.AnnualUsed);
        // The refused second request is still pending.
        Assert.Equal(LeaveStatus.Pending, Assert.Single(await leave.GetPendingLeavesAsync(company.Id)).Status);
    }

    /// <summary>
    /// Approved leave whose end date has passed cannot be cancelled. A second cancel is refused. A
    /// correction needs an approved record and a reason that is not blank.
    /// </summary>
    [Fact]
    public async Task Cancel_refuses_completed_leave_and_a_second_cancel_and_correct_needs_a_reason()
    {
        var (db, company, leave) = await StartAsync();
        using var _ = db;
        var emp = await db.AddEmployeeAsync(company, "Mwangi", 40000m);

        // Unpaid leave may be backdated; Monday 2 to Friday 6 March 2026 counts 5 calendar days.
        var past = await Apply(leave, emp, LeaveType.Unpaid, new DateTime(2026, 3, 2), 4);
        // Unpaid leave counts every calendar day, weekend included.
        Assert.Equal(5, past.TotalDays);
        // Unpaid leave in the past can still be approved.
        await leave.ApproveLeaveAsync(past.Id, "HR");
        // The message gives the leave's end date, the start plus four days.
        Assert.StartsWith($"This leave ended on {new DateTime(2026, 3, 6):dd/MM/yyyy} and has been fully taken.", await Err(() => leave.CancelLeaveAsync(past.Id, "HR", "x")));
        // A reason of only whitespace counts as missing.
        Assert.Equal("A reason is required for leave corrections.", await Err(() => leave.CorrectLeaveRecordAsync(past.Id, past.StartDate, past.EndDate, " ", "HR")));

        var pending = await Apply(leave, emp, LeaveType.Annual, Monday, 4);
        // Cancelling a pending request is allowed.
        await leave.CancelLeaveAsync(pending.Id, "HR", "x");
        Assert.Equal("This leave record has already been cancelled.", await Err(() => leave.CancelLeaveAsync(pending.Id, "HR", "x")));
        // The cancelled record is refused before its dates or reason are checked.
        Assert.Equal("Only approved leave records can be corrected.", await Err(() => leave.CorrectLeaveRecordAsync(pending.Id, Monday, Monday, "r", "HR")));
    }

    /// <summary>
    /// An approved absence leaves the annual and sick balances alone, is loaded with the employee
    /// for payroll, and is docked when the month is processed.
    /// </summary>
    [Fact]
    public async Task Recorded_absence_is_approved_without_balance_and_reaches_payroll_employees()
    {
        var (db, company, leave) = await StartAsync();
        using var _ = db;
        var emp = await db.AddEmployeeAsync(company, "Chebet", 45000m);

        var t = DateTime.Today;
        // Tuesday to Thursday of a recent past week with no public holiday on those days.
        var holidays = (await leave.GetPublicHolidaysAsync(t.Year)).Concat(await leave.GetPublicHolidaysAsync(t.Year - 1)).Select(h => h.Date).ToHashSet();
        // The first Monday on or after 13 days ago lies 7 to 13 days back. Its Tuesday to Thursday
        // therefore end 4 to 10 days ago: past, and within the 90-day absence limit.
        var tuesday = FirstMonday(t.AddDays(-13)).AddDays(1);
        while (Enumerable.Range(0, 3).Any(i => holidays.Contains(tuesday.AddDays(i)))) tuesday = tuesday.AddDays(-7);

        // Tuesday plus two days makes a three-day absence ending on Thursday.
        var absence = await Apply(leave, emp, LeaveType.Absence, tuesday, 2);
        await leave.ApproveLeaveAsync(absence.Id, "HR");
        // absence is the tracked entity, so the approval's status change shows on it.
        Assert.Equal((3, LeaveStatus.Approved), (absence.TotalDays, absence.Status));
        var balance = (await leave.GetLeaveBalanceAsync(emp.Id, tuesday.Year))!;
        // The annual and sick balances stay at their full 21 and 14.
        Assert.Equal((21m, 14m), (balance.AnnualBalance, balance.SickBalance));

        db.Db.ChangeTracker.Clear();
        // This period, from the Monday before to the following Wednesday, covers the absence.
        var staff = await db.Get<IEmployeeService>().GetEmployeesForPayrollPeriodAsync(company.Id, tuesday.AddDays(-1), tuesday.AddDays(7), PayFrequency.Monthly);
        // A single employee with a single leave record shows the records are loaded along with the
        // employee.
        var read = Assert.Single(Assert.Single(staff).LeaveRecords);
        Assert.Equal((LeaveType.Absence, 3), (read.LeaveType, read.TotalDays));

        // Processing the month docks the three days, as the view model tells the user.
        var payroll = db.Get<IPayrollService>();
        // The month containing the absence is created and then processed.
        var period = await payroll.ProcessPayrollAsync((await payroll.CreatePayrollPeriodAsync(company.Id, tuesday.Year, tuesday.Month)).Id);
        var entry = (await payroll.GetEmployeePayrollEntry(emp.Id, period.Id))!;
        // The three absent days are recorded and produce a positive deduction.
        Assert.Equal(3m, entry.AbsentDays);
        Assert.True(entry.AbsenceDeduction > 0);
    }

    /// <summary>
    /// Balances are initialised per year. The full year gives 21 annual days and 7 + 7 sick days;
    /// unused days carry into the next year; a mid-year joiner gets a pro-rata share.
    /// </summary>
    [Fact]
    public async Task Balance_is_initialised_pro_rata_with_sick_days_after_two_months_and_carry_forward()
    {
        var (db, company, leave) = await StartAsync();
        using var _ = db;
        var next = DateTime.Today.Year + 1;
        var old = await db.AddEmployeeAsync(company, "Achieng", 50000m);
        // The joiner starts on 15 March next year.
        var joiner = await db.AddEmployeeAsync(company, "Kiprop", 50000m, setup: e => e.DateOfJoining = new DateTime(next, 3, 15));

        // This year's balance as LeaveViewModel loads it, with 5 days used.
        await leave.InitializeLeaveBalanceAsync(old.Id, DateTime.Today.Year);
        var now = (await leave.GetLeaveBalanceAsync(old.Id, DateTime.Today.Year))!;
        // Employee is loaded with the balance, and the year starts with 21 annual days and 7
        // full-pay plus 7 half-pay sick days.
        Assert.Equal(("Achieng", 21m, 7m, 7m), (now.Employee!.FirstName, now.AnnualBalance, now.SickFullPayEntitlement, now.SickHalfPayEntitlement));
        now.AnnualUsed = 5;
        // Saving the used days lets next year's initialisation see that 16 were left unused.
        await db.Db.SaveChangesAsync();

        // 21 - 5 unused carries into next year and expires 18 months after this year's end.
        await leave.InitializeLeaveBalanceAsync(old.Id, next);
        var carried = (await leave.GetLeaveBalanceAsync(old.Id, next))!;
        // The annual balance is the full 21 plus the 16 carried, 37. The carried days expire on 30
        // June of the year after next.
        Assert.Equal((16m, new DateTime(next + 1, 6, 30), 37m), (carried.CarryForward, carried.CarryForwardExpiry, carried.AnnualBalance));

        // Joining in March counts 10 months (17.5 days) and no sick days before 15 May.
        await leave.InitializeLeaveBalanceAsync(joiner.Id, next);
        var joined = (await leave.GetLeaveBalanceAsync(joiner.Id, next))!;
        // 21 / 12 × 10 = 17.5 accrued days. A new joiner has no earlier year to carry days from.
        Assert.Equal((10, 17.5m, 0m, 0m), (joined.CompletedMonths, joined.AnnualAccrued, joined.CarryForward, joined.SickBalance));
    }

    /// <summary>
    /// Recurring holidays appear in any year asked for. A dated holiday appears only in its own
    /// year. Removing a recurring holiday takes it out of every year.
    /// </summary>
    [Fact]
    public async Task Public_holidays_carry_recurring_ones_into_a_year_and_are_added_and_removed()
    {
        using var db = await SeededDb.CreateAsync();
        var leave = db.Get<ILeaveService>();

        var seeded = (await leave.GetPublicHolidaysAsync(2025)).ToList();
        var in2031 = (await leave.GetPublicHolidaysAsync(2031)).ToList();
        // The same 8 recurring holidays appear in the seeded year and in 2031.
        Assert.Equal((8, 8), (seeded.Count, in2031.Count));
        // Recurring holidays are given dates in the year that was asked for.
        Assert.Contains(in2031, h => h.Date == new DateTime(2031, 10, 20) && h.Name == "Mashujaa Day");

        var goodFriday = await leave.AddPublicHolidayAsync(new PublicHoliday { Date = new DateTime(2031, 4, 11), Name = "Good Friday" });
        // The dated holiday adds to 2031 only; 2032 still shows 8.
        Assert.Equal(9, (await leave.GetPublicHolidaysAsync(2031)).Count());
        Assert.Equal(8, (await leave.GetPublicHolidaysAsync(2032)).Count());

        await leave.RemovePublicHolidayAsync(goodFriday.Id);
        // Huduma Day's Id is taken from the 2025 list, yet removing it also clears it from 2031,
        // so each recurring holiday is one stored row.
        await leave.RemovePublicHolidayAsync(seeded.Single(h => h.Name == "Huduma Day").Id);
        var left = (await leave.GetPublicHolidaysAsync(2031)).ToList();
        // 8 + 1 - 2 leaves 7 holidays in 2031.
        Assert.Equal(7, left.Count);
        Assert.DoesNotContain(left, h => h.Name is "Good Friday" or "Huduma Day");
    }
}
