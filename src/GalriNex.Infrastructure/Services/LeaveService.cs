/*
 * Manages employee leave through one PayrollDbContext: applying, approving, rejecting, cancelling
 * and correcting leave records, with balances per employee and year, and public holidays. An
 * application is checked, sized in working or calendar days and saved as Pending. Days come off
 * the balance only at approval, and cancellation and correction later give back or adjust those
 * days. Working-day counts come from CountWorkingDays, which is fed holidays from
 * GetPublicHolidaysAsync; that method adds yearly recurring holidays to the dated ones. The leave
 * methods find or create the balance of the leave's start year through GetOrCreateLeaveBalance,
 * change tracked entities and then save.
 */
using Microsoft.EntityFrameworkCore;
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;
using GalriNex.Infrastructure.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GalriNex.Infrastructure.Services
{
    public class LeaveService : ILeaveService
    {
        /// <summary>
        /// The single context that every method reads and writes. Changes to entities it has
        /// loaded, such as a balance or a leave record, are persisted by the next SaveChangesAsync
        /// call on it.
        /// </summary>
        private readonly PayrollDbContext _context;

        public LeaveService(PayrollDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Counts the days from start to end that are neither a non-working weekend day nor a
        /// holiday. Both ends are included and times are dropped. A week above 5 days adds Saturday
        /// and one above 6 adds Sunday, so 5.5 counts Saturdays but not Sundays. Example, 5-day
        /// week: Friday to the next Tuesday, with that Monday a holiday, gives Friday and Tuesday,
        /// so 2. A start after the end gives 0.
        /// </summary>
        public int CountWorkingDays(DateTime startDate, DateTime endDate, IEnumerable<DateTime> publicHolidays, decimal workDaysPerWeek = 5m)
        {
            // Holidays are cut to their dates so that one stored with a time of day still matches
            // the midnight values the loop produces.
            var holidaySet = new HashSet<DateTime>(publicHolidays.Select(h => h.Date));
            var includeSaturday = workDaysPerWeek > 5m;
            var includeSunday = workDaysPerWeek > 6m;
            var workingDays = 0;
            for (var date = startDate.Date; date <= endDate.Date; date = date.AddDays(1))
            {
                if (date.DayOfWeek == DayOfWeek.Saturday && !includeSaturday) continue;
                if (date.DayOfWeek == DayOfWeek.Sunday && !includeSunday) continue;
                if (!holidaySet.Contains(date))
                    workingDays++;
            }
            return workingDays;
        }

        /// <summary>
        /// Builds the year's holidays from two queries: active holidays dated in that year, and
        /// every active recurring holiday of any year, moved onto the requested year by its month
        /// and day. A recurring entry is skipped when a holiday already falls on that date, which
        /// also drops the same-year recurring rows found by the first query. The moved entries are
        /// new objects that are never added to the context.
        /// </summary>
        public async Task<IEnumerable<PublicHoliday>> GetPublicHolidaysAsync(int year)
        {
            var holidays = await _context.PublicHolidays.Where(h => h.IsActive && h.Date.Year == year).ToListAsync();
            var recurring = await _context.PublicHolidays
                .Where(h => h.IsActive && h.IsRecurring && h.RecurringMonth.HasValue && h.RecurringDay.HasValue)
                .ToListAsync();
            var existingDates = holidays.Select(h => h.Date.Date).ToHashSet();
            foreach (var r in recurring)
            {
                try
                {
                    // A month and day that do not exist in the requested year, such as 29 February
                    // outside a leap year, make this constructor throw
                    // ArgumentOutOfRangeException, and the catch below drops that holiday for the
                    // year.
                    var thisYearDate = new DateTime(year, r.RecurringMonth!.Value, r.RecurringDay!.Value);
                    if (!existingDates.Contains(thisYearDate))
                    {
                        holidays.Add(new PublicHoliday
                        {
                            Date = thisYearDate,
                            Name = r.Name,
                            IsRecurring = true,
                            RecurringMonth = r.RecurringMonth,
                            RecurringDay = r.RecurringDay
                        });
                    }
                }
                catch (ArgumentOutOfRangeException) { }
            }
            // The list holds the dated entries first and the moved recurring ones after them, so
            // this sort is what puts them in calendar order.
            return holidays.OrderBy(h => h.Date);
        }

        /// <summary>
        /// Only CreatedBy is stamped. The holiday is stored as given, with no lookup for another
        /// holiday on the same date.
        /// </summary>
        public async Task<PublicHoliday> AddPublicHolidayAsync(PublicHoliday holiday)
        {
            holiday.CreatedBy = "System";
            _context.PublicHolidays.Add(holiday);
            await _context.SaveChangesAsync();
            return holiday;
        }

        /// <summary>
        /// Soft delete: the row stays but drops out of both holiday queries above, which filter on
        /// IsActive. An unknown id is ignored without error.
        /// </summary>
        public async Task RemovePublicHolidayAsync(int holidayId)
        {
            var holiday = await _context.PublicHolidays.FindAsync(holidayId);
            if (holiday != null)
            {
                holiday.IsActive = false;
                await _context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Checks run in a fixed order: gender against type, date order, the backdating window per
        /// type, then a Sunday or holiday start. The record is then sized, checked against the
        /// balance and saved as Pending without deducting anything. Each failed rule throws
        /// InvalidOperationException with a user-facing message. Holidays are loaded first because
        /// both the start check and the day count use them.
        /// </summary>
        public async Task<LeaveRecord> ApplyLeaveAsync(LeaveRecord leave)
        {
            var holidaysEnum = await GetPublicHolidaysAsync(leave.StartDate, leave.EndDate);
            var holidays = holidaysEnum.Select(h => h.Date).ToList();
            var holidaySet = new HashSet<DateTime>(holidays.Select(d => d.Date));

            var employee = await _context.Employees
                .Include(e => e.Company)
                .FirstOrDefaultAsync(e => e.Id == leave.EmployeeId);
            // A 5-day week is used when the employee or its company is not found, and the gender
            // checks below are skipped for an unknown employee.
            var workDaysPerWeek = employee?.Company?.WorkDaysPerWeek ?? 5m;
            // Gender-based leave type validation
            if (employee != null)
            {
                if (leave.LeaveType == LeaveType.Maternity && employee.Gender == Domain.Enums.Gender.Male)
                    throw new InvalidOperationException("Male employees cannot apply for maternity leave.");
                if (leave.LeaveType == LeaveType.Paternity && employee.Gender == Domain.Enums.Gender.Female)
                    throw new InvalidOperationException("Female employees cannot apply for paternity leave.");
            }

            // Only dates are compared, so a one-day leave whose end time is earlier than its start
            // time still passes.
            if (leave.StartDate.Date > leave.EndDate.Date)
                throw new InvalidOperationException("Leave start date must be before or equal to end date.");

            // Every window below is measured in whole days from this local date.
            var today = DateTime.Today;

            // Backdate rules: Absence and Sick have their own limits,
            // Unpaid is not restricted, all other types must start today or later

            if (leave.LeaveType == LeaveType.Absence)
            {
                // Absences are retrospective — must have already ended (or be ongoing/ended)
                if (leave.EndDate.Date > today)
                    throw new InvalidOperationException(
                        "Absence end date cannot be in the future. " +
                        "Absences can only be recorded for dates that have already passed.");

                // Start can be backdated up to 90 days for unrecorded absences
                if (leave.StartDate.Date < today.AddDays(-90))
                    throw new InvalidOperationException(
                        "Absence start date cannot be more than 90 days in the past. " +
                        "Please contact your administrator for older records.");
            }
            else if (leave.LeaveType == LeaveType.Sick)
            {
                // Sick: allow backdating up to 30 days, but not future beyond today
                if (leave.StartDate.Date < today.AddDays(-30))
                    throw new InvalidOperationException(
                        "Sick leave start date cannot be more than 30 days in the past.");

                if (leave.StartDate.Date > today)
                    throw new InvalidOperationException(
                        "Sick leave cannot be applied for future dates. " +
                        "Report sick leave on or after the first day of illness.");
            }
            else if (leave.LeaveType != LeaveType.Unpaid)
            {
                // All other types — no past, no years > next year
                if (leave.StartDate.Date < today)
                    throw new InvalidOperationException(
                        $"Leave start date cannot be in the past. " +
                        "Leave applications must be for today or a future date.");

                // Maximum advance booking: end of next calendar year
                var maxBookingDate = new DateTime(today.Year + 1, 12, 31);
                // Only the start is limited, so the end date may fall after the last day of next
                // year.
                if (leave.StartDate.Date > maxBookingDate)
                    throw new InvalidOperationException(
                        $"Leave start date cannot be beyond {maxBookingDate:dd/MM/yyyy}. " +
                        $"Leave can only be applied for the current or next calendar year.");
            }

            // Start date cannot be on a Sunday
            if (leave.StartDate.DayOfWeek == DayOfWeek.Sunday && workDaysPerWeek <= 6m)
                throw new InvalidOperationException(
                    "Leave cannot start on a Sunday. " +
                    "Please select the next working day as the start date.");

            // Start date cannot be on a public holiday
            if (holidaySet.Contains(leave.StartDate.Date))
            {
                // The set only shows that some holiday matches. The name is looked up in the full
                // list, which may hold two years, and the generic label covers a matching entry
                // with no name.
                var holidayName = holidaysEnum.FirstOrDefault(h => h.Date.Date == leave.StartDate.Date)?.Name ?? "Public Holiday";
                throw new InvalidOperationException(
                    $"Leave cannot start on a public holiday ({holidayName}, {leave.StartDate:dd/MM/yyyy}). " +
                    $"Please select the next working day as the start date.");
            }

            // Annual, Sick, Suspension and Absence are sized in working days, and every other type
            // in calendar days with both ends counted. Example, 5-day week, Friday to Monday with
            // no holiday: Annual gives 2 and Maternity gives 4.
            leave.TotalDays = leave.LeaveType switch
            {
                LeaveType.Annual => CountWorkingDays(leave.StartDate, leave.EndDate, holidays, workDaysPerWeek),
                LeaveType.Sick => CountWorkingDays(leave.StartDate, leave.EndDate, holidays, workDaysPerWeek),
                LeaveType.Suspension => CountWorkingDays(leave.StartDate, leave.EndDate, holidays, workDaysPerWeek),
                LeaveType.Absence => CountWorkingDays(leave.StartDate, leave.EndDate, holidays, workDaysPerWeek),
                _ => (int)(leave.EndDate.Date - leave.StartDate.Date).TotalDays + 1
            };
            // The balance used is that of the start year, so leave crossing New Year is charged
            // wholly to that year. Loading it creates and saves the row if it is missing, even
            // when the check below then rejects the application.
            if (leave.LeaveType != LeaveType.Suspension && leave.LeaveType != LeaveType.Absence && leave.LeaveType != LeaveType.Unpaid)
            {
                var balance = await GetOrCreateLeaveBalance(leave.EmployeeId, leave.StartDate.Year);
                // A type with no balance mapping gets -1, which every TotalDays here exceeds, so
                // such a type is rejected at this point.
                var remaining = RemainingDays(balance, leave.LeaveType) ?? -1;

                var leaveTypeName = leave.LeaveType switch
                {
                    LeaveType.Annual => "Annual",
                    LeaveType.Sick => "Sick",
                    LeaveType.Maternity => "Maternity",
                    LeaveType.Paternity => "Paternity",
                    LeaveType.Compassionate => "Compassionate",
                    _ => leave.LeaveType.ToString()
                };

                // Approval checks the balance again, as several pending requests can each pass here.
                if (leave.TotalDays > remaining)
                    throw new InvalidOperationException(
                        $"Insufficient {leaveTypeName} leave balance. " +
                        $"Requested: {leave.TotalDays} day(s), Remaining: {remaining} day(s).");
            }

            // Status, CreatedBy and the computed TotalDays replace whatever the caller set. The
            // balance stays untouched until approval.
            leave.Status = LeaveStatus.Pending;
            leave.CreatedBy = "System";
            _context.LeaveRecords.Add(leave);
            await _context.SaveChangesAsync();
            return leave;
        }

        /// <summary>
        /// Rechecks a Pending record against its start year's balance, then adds TotalDays to the
        /// matching used counter and saves. A type with no balance mapping falls back to its own
        /// TotalDays as the remainder, so it always passes, and the switch below leaves its balance
        /// unchanged.
        /// </summary>
        public async Task<LeaveRecord> ApproveLeaveAsync(int leaveId, string approvedBy)
        {
            var leave = await _context.LeaveRecords.FindAsync(leaveId)
                ?? throw new InvalidOperationException("Leave record not found.");
            if (leave.Status != LeaveStatus.Pending)
                throw new InvalidOperationException("Only pending leave can be approved.");
            var balance = await GetOrCreateLeaveBalance(leave.EmployeeId, leave.StartDate.Year);
            var remaining = RemainingDays(balance, leave.LeaveType) ?? leave.TotalDays;
            if (leave.TotalDays > remaining)
                throw new InvalidOperationException(
                    $"Insufficient {leave.LeaveType} leave balance. " +
                    $"Requested: {leave.TotalDays} day(s), Remaining: {remaining} day(s).");
            leave.Status = LeaveStatus.Approved;
            leave.ApprovedBy = approvedBy;
            leave.ApprovedDate = DateTime.Now;
            switch (leave.LeaveType)
            {
                case LeaveType.Annual:
                    balance.AnnualUsed += leave.TotalDays;
                    break;
                case LeaveType.Sick:
                    // Sick days use full-pay entitlement first and the rest goes to half pay.
                    // Example: entitlement 10, used 7, request 5 leaves 3 full-pay days, so
                    // full-pay used becomes 10 and half-pay used grows by 2.
                    var fullPayRemaining = balance.SickFullPayEntitlement - balance.SickFullPayUsed;
                    if (leave.TotalDays <= fullPayRemaining)
                    {
                        balance.SickFullPayUsed += leave.TotalDays;
                    }
                    else
                    {
                        balance.SickFullPayUsed = balance.SickFullPayEntitlement;
                        balance.SickHalfPayUsed += (leave.TotalDays - fullPayRemaining);
                    }
                    break;
                case LeaveType.Maternity:
                    balance.MaternityUsed += leave.TotalDays;
                    break;
                case LeaveType.Paternity:
                    balance.PaternityUsed += leave.TotalDays;
                    break;
                case LeaveType.Compassionate:
                    balance.CompassionateUsed += leave.TotalDays;
                    break;
            }
            await _context.SaveChangesAsync();
            return leave;
        }

        /// <summary>
        /// Pending records never had days deducted, so rejecting one changes no balance. The
        /// rejecter is stored in ApprovedBy, so that field alone does not show that a record was
        /// approved.
        /// </summary>
        public async Task<LeaveRecord> RejectLeaveAsync(int leaveId, string rejectedBy, string reason)
        {
            var leave = await _context.LeaveRecords.FindAsync(leaveId)
                ?? throw new InvalidOperationException("Leave record not found.");
            if (leave.Status != LeaveStatus.Pending)
                throw new InvalidOperationException("Only pending leave can be rejected.");
            leave.Status = LeaveStatus.Rejected;
            leave.ApprovedBy = rejectedBy;
            leave.RejectionReason = reason;
            await _context.SaveChangesAsync();
            return leave;
        }

        // ============================================================
        // CANCEL LEAVE — with completed-leave protection
        // ============================================================
        public async Task<LeaveRecord> CancelLeaveAsync(int leaveId, string cancelledBy, string reason)
        {
            // Any status except Cancelled can be cancelled, Pending and Rejected included. Only
            // Approved or ApprovedManual records of a balanced type get days back. Every path ends
            // by marking the record Cancelled with its audit fields.
            var leave = await _context.LeaveRecords.FindAsync(leaveId)
                ?? throw new InvalidOperationException("Leave record not found.");

            if (leave.Status == LeaveStatus.Cancelled)
                throw new InvalidOperationException("This leave record has already been cancelled.");

            var today = DateTime.Today;
            var wasApproved = leave.Status == LeaveStatus.Approved
                            || leave.Status == LeaveStatus.ApprovedManual;

            // Suspension and Absence records carry no balance.
            var isSuspensionOrAbsence = leave.LeaveType == LeaveType.Suspension || leave.LeaveType == LeaveType.Absence;

            // Approved leave that has fully passed cannot be cancelled.
            if (wasApproved && !isSuspensionOrAbsence)
            {
                // Only leave that ended before today counts as fully taken. Leave ending today is
                // still in progress and can be cancelled.
                if (leave.EndDate.Date < today)
                {
                    throw new InvalidOperationException(
                        $"This leave ended on {leave.EndDate:dd/MM/yyyy} and has been fully taken. " +
                        $"Completed leave cannot be cancelled. Use the balance adjustment feature " +
                        $"to manually correct the balance.");
                }
            }

            if (wasApproved && !isSuspensionOrAbsence)
            {
                // Calculate how many days are being restored
                int daysToRestore;
                if (leave.StartDate.Date > today)
                {
                    // Leave is entirely in the future — restore the full balance
                    daysToRestore = leave.TotalDays;
                }
                else
                {
                    // Leave is in progress — only count days that remain from today onward.
                    // e.g. leave Mon–Fri, today is Wed — restore Wed+Thu+Fri (3 days)
                    var employee = await _context.Employees
                        .Include(e => e.Company)
                        .FirstOrDefaultAsync(e => e.Id == leave.EmployeeId);
                    var workDaysPerWeek = employee?.Company?.WorkDaysPerWeek ?? 5m;
                    // Holidays and the work week are found the same way as at application, so
                    // passed days are counted on the same basis as TotalDays was.
                    var holidayDates = (await GetPublicHolidaysAsync(leave.StartDate, leave.EndDate)).Select(h => h.Date);
                    // Today is treated as not yet taken. Cancelling on the first day therefore
                    // gives 0 passed days: the working-day loop runs no times and the calendar
                    // formula gives -1 + 1.
                    var lastDayTaken = today.AddDays(-1);

                    var daysAlreadyPassed = leave.LeaveType switch
                    {
                        LeaveType.Annual or LeaveType.Sick or LeaveType.Suspension or LeaveType.Absence
                            => CountWorkingDays(leave.StartDate, lastDayTaken, holidayDates, workDaysPerWeek),
                        _ => (int)(lastDayTaken.Date - leave.StartDate.Date).TotalDays + 1
                    };

                    // Clamped to the range 0 to TotalDays, so the days given back never exceed
                    // what the record holds. Example: 2 passed days of a 5-day record restore 3.
                    daysAlreadyPassed = Math.Max(0, Math.Min(daysAlreadyPassed, leave.TotalDays));
                    daysToRestore = leave.TotalDays - daysAlreadyPassed;

                    // Also trim the TotalDays on the leave record to reflect actual days taken
                    leave.TotalDays = daysAlreadyPassed;
                }

                // When nothing is restored, the balance row is not loaded, and so not created.
                if (daysToRestore > 0)
                {
                    // This is the start year's row, the same one approval charged.
                    var balance = await GetOrCreateLeaveBalance(leave.EmployeeId, leave.StartDate.Year);
                    switch (leave.LeaveType)
                    {
                        case LeaveType.Annual:
                            // Each counter is floored at 0, so restoring more than was recorded
                            // cannot make it negative.
                            balance.AnnualUsed = Math.Max(0, balance.AnnualUsed - daysToRestore);
                            break;
                        case LeaveType.Sick:
                            // Restore from half-pay bucket first
                            var toRestore = (decimal)daysToRestore;
                            // Reverses the approval split. Example: half-pay used 2 and full-pay
                            // used 10; restoring 5 clears half-pay to 0 and brings full-pay used
                            // down to 7.
                            var fromHalf = Math.Min(toRestore, balance.SickHalfPayUsed);
                            balance.SickHalfPayUsed -= fromHalf;
                            toRestore -= fromHalf;
                            if (toRestore > 0)
                                balance.SickFullPayUsed = Math.Max(0, balance.SickFullPayUsed - toRestore);
                            break;
                        case LeaveType.Maternity:
                            balance.MaternityUsed = Math.Max(0, balance.MaternityUsed - daysToRestore);
                            break;
                        case LeaveType.Paternity:
                            balance.PaternityUsed = Math.Max(0, balance.PaternityUsed - daysToRestore);
                            break;
                        case LeaveType.Compassionate:
                            balance.CompassionateUsed = Math.Max(0, balance.CompassionateUsed - daysToRestore);
                            break;
                    }
                }
            }

            // Status changes after the balance work. An in-progress record keeps its trimmed
            // TotalDays, so once cancelled it shows the days actually taken.
            leave.Status = LeaveStatus.Cancelled;
            leave.CancelledBy = cancelledBy;
            leave.CancelledDate = DateTime.Now;
            leave.CancellationReason = reason;
            await _context.SaveChangesAsync();
            return leave;
        }

        // ============================================================
        // CORRECT LEAVE RECORD — date change with full balance adjustment
        // ============================================================
        public async Task<LeaveRecord> CorrectLeaveRecordAsync(
            int leaveRecordId,
            DateTime newStartDate,
            DateTime newEndDate,
            string reason,
            string correctedBy)
        {
            // Moves an approved record to new dates, re-sizes it with the same day rules as
            // application and applies only the difference to the balance. Only the reason, date
            // order and status are checked. The backdating, Sunday, holiday, gender and balance
            // rules of ApplyLeaveAsync are not run.
            if (string.IsNullOrWhiteSpace(reason))
                throw new InvalidOperationException("A reason is required for leave corrections.");

            // Full values are compared here, time of day included, while application compares
            // dates only.
            if (newStartDate > newEndDate)
                throw new InvalidOperationException("Corrected start date must be before or equal to end date.");

            var leave = await _context.LeaveRecords
                .Include(l => l.Employee)
                    .ThenInclude(e => e!.Company)
                .FirstOrDefaultAsync(l => l.Id == leaveRecordId)
                ?? throw new InvalidOperationException("Leave record not found.");

            // Only Approved records can be corrected
            // (Pending records haven't deducted anything yet)
            if (leave.Status != LeaveStatus.Approved && leave.Status != LeaveStatus.ApprovedManual)
                throw new InvalidOperationException(
                    "Only approved leave records can be corrected.");

            // Recalculate total days for the new date range
            var originalDays = leave.TotalDays;
            // Holidays are loaded for the new range. The old TotalDays is kept as recorded and
            // enters only through the difference below.
            var holidaysEnum = await GetPublicHolidaysAsync(newStartDate, newEndDate);
            var holidays = holidaysEnum.Select(h => h.Date).ToList();
            var workDaysPerWeek = leave.Employee?.Company?.WorkDaysPerWeek ?? 5m;

            var newTotalDays = leave.LeaveType switch
            {
                LeaveType.Annual => CountWorkingDays(newStartDate, newEndDate, holidays, workDaysPerWeek),
                LeaveType.Sick => CountWorkingDays(newStartDate, newEndDate, holidays, workDaysPerWeek),
                LeaveType.Suspension => CountWorkingDays(newStartDate, newEndDate, holidays, workDaysPerWeek),
                LeaveType.Absence => CountWorkingDays(newStartDate, newEndDate, holidays, workDaysPerWeek),
                _ => (int)(newEndDate.Date - newStartDate.Date).TotalDays + 1
            };

            // Example: an Annual record of 5 days moved to a 3-day range gives -2 and lowers
            // AnnualUsed by 2; a move to a 7-day range raises it by 2.
            var daysDifference = newTotalDays - originalDays;

            // Adjust balance by the difference
            // Positive difference = more days taken, negative = fewer days
            var balance = await GetOrCreateLeaveBalance(leave.EmployeeId, leave.StartDate.Year);
            switch (leave.LeaveType)
            {
                case LeaveType.Annual:
                    // Floored at 0, as in cancellation.
                    balance.AnnualUsed = Math.Max(0, balance.AnnualUsed + daysDifference);
                    break;
                case LeaveType.Sick:
                    // Added days go to full pay first and then half pay, as at approval. Removed
                    // days come back from half pay first, as at cancellation.
                    if (daysDifference > 0)
                    {
                        var remaining = balance.SickFullPayEntitlement - balance.SickFullPayUsed;
                        if (daysDifference <= remaining)
                            balance.SickFullPayUsed += daysDifference;
                        else
                        {
                            balance.SickFullPayUsed = balance.SickFullPayEntitlement;
                            balance.SickHalfPayUsed += (daysDifference - remaining);
                        }
                    }
                    else if (daysDifference < 0)
                    {
                        var toRestore = (decimal)Math.Abs(daysDifference);
                        var fromHalf = Math.Min(toRestore, balance.SickHalfPayUsed);
                        balance.SickHalfPayUsed -= fromHalf;
                        toRestore -= fromHalf;
                        if (toRestore > 0)
                            balance.SickFullPayUsed = Math.Max(0, balance.SickFullPayUsed - toRestore);
                    }
                    break;
                case LeaveType.Maternity:
                    balance.MaternityUsed = Math.Max(0, balance.MaternityUsed + daysDifference);
                    break;
                case LeaveType.Paternity:
                    balance.PaternityUsed = Math.Max(0, balance.PaternityUsed + daysDifference);
                    break;
                case LeaveType.Compassionate:
                    balance.CompassionateUsed = Math.Max(0, balance.CompassionateUsed + daysDifference);
                    break;
            }

            // Update the leave record dates
            leave.StartDate = newStartDate;
            // The balance above was read for the old start year before StartDate was overwritten,
            // so moving leave into another year still adjusts the original year's balance.
            leave.EndDate = newEndDate;
            leave.TotalDays = newTotalDays;
            leave.CancelledBy = correctedBy;   // reusing cancellation audit fields for correction audit
            // Status stays Approved, so filled cancellation fields alone do not mean a record was
            // cancelled.
            leave.CancelledDate = DateTime.Now;
            leave.CancellationReason = reason;

            await _context.SaveChangesAsync();
            return leave;
        }

        /// <summary>
        /// Filters on start year only, so leave crossing New Year is listed under its start year.
        /// Results come newest first.
        /// </summary>
        public async Task<IEnumerable<LeaveRecord>> GetEmployeeLeavesAsync(int employeeId, int? year = null)
        {
            var query = _context.LeaveRecords.Where(l => l.EmployeeId == employeeId);
            if (year.HasValue) query = query.Where(l => l.StartDate.Year == year.Value);
            return await query.OrderByDescending(l => l.StartDate).ToListAsync();
        }

        /// <summary>
        /// The company is matched through the employee, and the oldest request comes first.
        /// </summary>
        public async Task<IEnumerable<LeaveRecord>> GetPendingLeavesAsync(int companyId)
        {
            return await _context.LeaveRecords.Include(l => l.Employee)
                .Where(l => l.Employee.CompanyId == companyId && l.Status == LeaveStatus.Pending)
                .OrderBy(l => l.CreatedAt).ToListAsync();
        }

        /// <summary>
        /// Returns null when no row exists; unlike the other paths it never creates one. The
        /// employee is loaded along with the balance.
        /// </summary>
        public async Task<LeaveBalance?> GetLeaveBalanceAsync(int employeeId, int year)
        {
            return await _context.LeaveBalances.Include(lb => lb.Employee)
                .FirstOrDefaultAsync(lb => lb.EmployeeId == employeeId && lb.Year == year);
        }

        /// <summary>
        /// Creates the row on demand through the shared helper and leaves an existing row as it is.
        /// </summary>
        public async Task InitializeLeaveBalanceAsync(int employeeId, int year)
        {
            await GetOrCreateLeaveBalance(employeeId, year);
        }

        /// <summary>
        /// The holidays of the start year, and for leave that spans New Year those of the end year too.
        /// </summary>
        private async Task<IEnumerable<PublicHoliday>> GetPublicHolidaysAsync(DateTime startDate, DateTime endDate)
        {
            var holidays = await GetPublicHolidaysAsync(startDate.Year);
            // The years differ only when leave crosses New Year; then the end year's list is
            // appended after the start year's.
            return endDate.Year != startDate.Year ? holidays.Concat(await GetPublicHolidaysAsync(endDate.Year)) : holidays;
        }

        /// <summary>
        /// The days left of the balance that a leave type draws on, or null for a type with no balance.
        /// </summary>
        private static decimal? RemainingDays(LeaveBalance balance, LeaveType leaveType) => leaveType switch
        {
            LeaveType.Annual => balance.AnnualBalance,
            LeaveType.Sick => balance.SickBalance,
            LeaveType.Maternity => balance.MaternityBalance,
            LeaveType.Paternity => balance.PaternityBalance,
            LeaveType.Compassionate => balance.CompassionateBalance,
            _ => null
        };

        /// <summary>
        /// Returns the stored row for the employee and year, or builds and saves a new one at once.
        /// Either way callers get a tracked row whose later changes go out with their own save. A
        /// new row gets months counted from the joining month, carry forward from the previous
        /// year, and zero sick entitlement when the year starts before two months after joining.
        /// </summary>
        private async Task<LeaveBalance> GetOrCreateLeaveBalance(int employeeId, int year)
        {
            var balance = await _context.LeaveBalances.FirstOrDefaultAsync(lb => lb.EmployeeId == employeeId && lb.Year == year);
            if (balance == null)
            {
                var employee = await _context.Employees.FindAsync(employeeId);
                // 12 months unless the employee joined in this year; then the months from the
                // joining month on count, so April gives 12 - 4 + 1 = 9. A missing employee also
                // gets 12.
                var completedMonths = 12;
                if (employee != null)
                {
                    if (employee.DateOfJoining.Year == year)
                        completedMonths = 12 - employee.DateOfJoining.Month + 1;
                }
                balance = new LeaveBalance { EmployeeId = employeeId, Year = year, CompletedMonths = completedMonths, CreatedBy = "System" };
                // Only a stored previous-year row counts. It is read and not created, so a missing
                // one means no carry forward.
                var prevYear = await _context.LeaveBalances.FirstOrDefaultAsync(lb => lb.EmployeeId == employeeId && lb.Year == year - 1);
                if (prevYear != null)
                {
                    // Unused annual days carry forward, floored at 0. They expire 18 months after
                    // the end of the previous year, which is 30 June of the year after this one
                    // because AddMonths cuts the day to the month's length.
                    var unusedAnnual = prevYear.AnnualAccrued - prevYear.AnnualUsed;
                    balance.CarryForward = Math.Max(0, unusedAnnual);
                    balance.CarryForwardExpiry = new DateTime(year - 1, 12, 31).AddMonths(18);
                }
                if (employee != null)
                {
                    // Both sick entitlements are 0 for the whole year when the year begins before
                    // the date two months after joining. That covers anyone joining during the
                    // year, or joining within the two months before it starts.
                    var confirmDate = employee.DateOfJoining.AddMonths(2);
                    var yearStart = new DateTime(year, 1, 1);
                    if (yearStart < confirmDate)
                    {
                        balance.SickFullPayEntitlement = 0;
                        balance.SickHalfPayEntitlement = 0;
                    }
                }
                // Saved at once, so the row exists even when the caller's next step throws.
                _context.LeaveBalances.Add(balance);
                await _context.SaveChangesAsync();
            }
            return balance;
        }
    }
}
