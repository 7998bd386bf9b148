/*
 * Drives the leave screen: it loads a company's pending requests, its 100 newest leave records and
 * its active employees, and turns user commands into calls on ILeaveService. Each successful
 * change is followed by an audit entry and a full reload. Reads go straight through the database
 * context, whose change tracker is cleared first so queries return fresh entities rather than
 * instances already attached. Three panels (apply leave, record absence, correct a record) are
 * shown by the IsApplying, IsRecordingAbsence and IsAdjustingBalance flags, and each keeps its own
 * input fields. Errors appear in message boxes: InvalidOperationException as a warning, anything
 * else as an error.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;
using GalriNex.Infrastructure.Data;

namespace GalriNex.UI.ViewModels;

/// <summary>
/// ViewModel for leave management — apply, record absence, approve/reject, cancel, balance, and correct.
/// </summary>
public partial class LeaveViewModel : ObservableObject
{
    /// <summary>
    /// Handles every write (apply, approve, reject, cancel, correct) and the balance look-ups; this
    /// class never saves entities itself.
    /// </summary>
    private readonly ILeaveService _leaveService;
    /// <summary>
    /// Receives one entry after each successful write, always after the service call, so a failed
    /// call leaves no audit line.
    /// </summary>
    private readonly IAuditService _auditService;
    /// <summary>
    /// Only CurrentUserName is read from it, as the actor passed to the leave and audit services.
    /// </summary>
    private readonly CompanyIdHolder _companyIdHolder;
    /// <summary>
    /// Used directly for the list queries and for clearing tracked entities before each reload.
    /// </summary>
    private readonly PayrollDbContext _context;
    /// <summary>
    /// Called again on every Load, so the company filter follows whatever the delegate returns at
    /// that moment rather than a value fixed at construction.
    /// </summary>
    private readonly Func<int> _getCompanyId;

    /// <summary>
    /// Every LeaveType value, re-read from the enum on each access.
    /// </summary>
    public Array LeaveTypes => Enum.GetValues(typeof(LeaveType));

    /// <summary>
    /// Set for the whole of Load and reset in its finally block, so it returns to false even when a
    /// query throws.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isApplying;

    [ObservableProperty]
    private bool _isRecordingAbsence;

    [ObservableProperty]
    private bool _isAdjustingBalance;

    // Main panel properties
    [ObservableProperty]
    private LeaveRecord? _selectedLeave;

    /// <summary>
    /// Selection in the all-records list; CancelLeave and ShowAdjustBalance act on this, while
    /// approve and reject act on SelectedLeave.
    /// </summary>
    [ObservableProperty]
    private LeaveRecord? _selectedAllLeave;

    /// <summary>
    /// Filled only by LoadBalance for the current calendar year; Load resets it to null.
    /// </summary>
    [ObservableProperty]
    private LeaveBalance? _selectedEmployeeBalance;

    /// <summary>
    /// Employee for a new leave application and for the balance look-up; 0 or less counts as no
    /// selection.
    /// </summary>
    [ObservableProperty]
    private int _selectedEmployeeId;

    [ObservableProperty]
    private LeaveType _selectedLeaveType;

    // ==========================================
    // APPLY LEAVE
    // ==========================================
    [ObservableProperty]
    private DateTime _leaveStartDate = DateTime.Today;

    /// <summary>
    /// Defaults to the day after LeaveStartDate; a same-day range is also accepted, since
    /// validation only rejects a start after the end.
    /// </summary>
    [ObservableProperty]
    private DateTime _leaveEndDate = DateTime.Today.AddDays(1);

    [ObservableProperty]
    private string _leaveReason = string.Empty;

    /// <summary>
    /// Filled from the service's pending list; approve and reject work on the item selected here.
    /// </summary>
    public ObservableCollection<LeaveRecord> PendingLeaves { get; } = new();
    /// <summary>
    /// The 100 most recently created records of the current company, in any status.
    /// </summary>
    public ObservableCollection<LeaveRecord> AllLeaves { get; } = new();
    /// <summary>
    /// Only employees of the current company who are both IsActive and in Active employment status,
    /// ordered by employee number.
    /// </summary>
    public ObservableCollection<Employee> Employees { get; } = new();

    // ==========================================
    // RECORD ABSENCE (SALARY-ONLY, AUTO-APPROVED)
    // ==========================================
    [ObservableProperty]
    private int _absenceEmployeeId;

    /// <summary>
    /// Both absence dates default to today, so one-day absences need no date change.
    /// </summary>
    [ObservableProperty]
    private DateTime _absenceStartDate = DateTime.Today;

    [ObservableProperty]
    private DateTime _absenceEndDate = DateTime.Today;

    [ObservableProperty]
    private string _absenceReason = string.Empty;

    // ==========================================
    // CORRECT LEAVE RECORD (ADMIN)
    // ==========================================
    [ObservableProperty]
    private int _adjustEmployeeId;

    /// <summary>
    /// Setting this copies the record's dates and a generated reason into the correction fields
    /// through OnAdjustSelectedLeaveChanged.
    /// </summary>
    [ObservableProperty]
    private LeaveRecord? _adjustSelectedLeave;

    /// <summary>
    /// Approved or partially approved records of AdjustEmployeeId, filled by
    /// LoadAdjustLeaveRecordsAsync.
    /// </summary>
    public ObservableCollection<LeaveRecord> AdjustLeaveRecords { get; } = new();

    /// <summary>
    /// Becomes true only after a load returns no rows, and is cleared whenever the employee
    /// changes, so an empty-list notice does not show while a load is still running.
    /// </summary>
    [ObservableProperty]
    private bool _hasNoAdjustLeaveRecords;

    [ObservableProperty]
    private DateTime _adjustStartDate = DateTime.Today;

    [ObservableProperty]
    private DateTime _adjustEndDate = DateTime.Today;

    [ObservableProperty]
    private string _adjustReason = string.Empty;

    /// <summary>
    /// Read-only summary of the record being corrected; null when nothing is selected.
    /// </summary>
    [ObservableProperty]
    private string? _adjustContext;

    /// <summary>
    /// The six types whose records the correction dialog offers; EF translates the Contains call
    /// into an IN filter in SQL.
    /// </summary>
    private static readonly LeaveType[] AdjustableLeaveTypesArray =
    {
        LeaveType.Annual, LeaveType.Sick, LeaveType.Maternity,
        LeaveType.Paternity, LeaveType.Unpaid, LeaveType.Absence
    };

    /// <summary>
    /// All five dependencies are stored unchanged; nothing is loaded until the Load command runs.
    /// </summary>
    public LeaveViewModel(ILeaveService leaveService, IAuditService auditService, CompanyIdHolder companyIdHolder,
        PayrollDbContext context, Func<int> getCompanyId)
    {
        _leaveService = leaveService;
        _auditService = auditService;
        _companyIdHolder = companyIdHolder;
        _context = context;
        _getCompanyId = getCompanyId;
    }

    /// <summary>
    /// Loads pending approvals, all leave records, and employee list.
    /// Clears EF change tracker first to ensure fresh data after edits.
    /// </summary>
    [RelayCommand]
    private async Task Load()
    {
        // Exceptions from the queries are not caught here, so they propagate to the command after
        // the finally block resets the flag.
        IsLoading = true;
        try
        {
            // Clear change tracker to avoid stale tracked entities
            _context.ChangeTracker.Clear();
            // Read once so all three queries use the same company even if the delegate's value
            // changes mid-load.
            var companyId = _getCompanyId();
            var pending = await _leaveService.GetPendingLeavesAsync(companyId);
            // The collections are cleared and refilled in place rather than replaced, because they
            // are get-only properties.
            PendingLeaves.Clear();
            foreach (var l in pending)
                PendingLeaves.Add(l);

            // Load recent leave records — filter at DB level via navigation property to avoid cross-company leakage
            var allLeave = await _context.LeaveRecords
                .Include(l => l.Employee)
                .Where(l => l.Employee.CompanyId == companyId)
                .OrderByDescending(l => l.CreatedAt)
                .Take(100)
                .ToListAsync();
            // Filtering on Employee.CompanyId joins through the navigation, and Take(100) applies
            // after the newest-first ordering, so older records drop out of this list.
            AllLeaves.Clear();
            foreach (var l in allLeave)
                AllLeaves.Add(l);

            // OrderBy placed before Where still yields a single SQL query with the filter applied.
            var employees = await _context.Employees
                .OrderBy(e => e.EmployeeNumber)
                .Where(e => e.CompanyId == companyId && e.IsActive && e.EmploymentStatus == EmploymentStatus.Active)
                .ToListAsync();
            Employees.Clear();
            foreach (var e in employees)
                Employees.Add(e);

            // Reset because the lists just reloaded may no longer match the balance shown for the
            // previous selection.
            SelectedEmployeeBalance = null;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void ShowApplyLeave()
    {
        // Existing inputs are not reset here, so reopening the panel shows the previous entries.
        IsApplying = true;
    }

    [RelayCommand]
    private void CancelApply()
    {
        IsApplying = false;
    }

    // ==========================================
    // RECORD ABSENCE COMMANDS
    // ==========================================
    [RelayCommand]
    private void ShowRecordAbsence()
    {
        // Every field is reset on each opening, unlike the apply panel.
        AbsenceStartDate = DateTime.Today;
        AbsenceEndDate = DateTime.Today;
        AbsenceReason = string.Empty;
        AbsenceEmployeeId = 0;
        IsRecordingAbsence = true;
    }

    [RelayCommand]
    private void CancelRecordAbsence()
    {
        IsRecordingAbsence = false;
    }

    [RelayCommand]
    private async Task ApplyLeave()
    {
        try
        {
            // Both checks run before any service call; on failure the panel stays open with its
            // inputs intact.
            if (SelectedEmployeeId <= 0)
            {
                System.Windows.MessageBox.Show("Please select an employee.", "Validation",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            if (LeaveStartDate > LeaveEndDate)
            {
                System.Windows.MessageBox.Show("Start date must be before or equal to end date.", "Validation",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Status and Id are left to the service; the audit text below reads leave.Id and
            // leave.TotalDays from this same object after the call.
            var leave = new LeaveRecord
            {
                EmployeeId = SelectedEmployeeId,
                LeaveType = SelectedLeaveType,
                StartDate = LeaveStartDate,
                EndDate = LeaveEndDate,
                TotalDays = 0, // Calculated in service
                Reason = LeaveReason
            };

            await _leaveService.ApplyLeaveAsync(leave);

            await _auditService.LogAsync(_companyIdHolder.CurrentUserName, AuditAction.Create,
                "LeaveRecord", leave.Id,
                $"Applied {SelectedLeaveType} leave for employee ID {SelectedEmployeeId} ({leave.TotalDays} working days).");

            // The panel closes only after both the service call and the audit entry succeed; on
            // any exception it stays open.
            IsApplying = false;
            await Load();
        }
        catch (InvalidOperationException ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Leave Validation",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task ApproveLeave()
    {
        // Without a pending-list selection the command does nothing and shows no message.
        if (SelectedLeave == null) return;
        try
        {
            // The approving user is passed along with the id; the record object itself is not
            // sent.
            await _leaveService.ApproveLeaveAsync(SelectedLeave.Id, _companyIdHolder.CurrentUserName);

            await _auditService.LogAsync(_companyIdHolder.CurrentUserName, AuditAction.Approve,
                "LeaveRecord", SelectedLeave.Id, $"Approved leave record ID {SelectedLeave.Id}.");

            await Load();
        }
        catch (InvalidOperationException ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Approval Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task RejectLeave()
    {
        if (SelectedLeave == null) return;
        try
        {
            // The rejection reason is always this fixed text; the panel has no field for a custom
            // one.
            await _leaveService.RejectLeaveAsync(SelectedLeave.Id, _companyIdHolder.CurrentUserName, "Rejected by admin");

            // Rejections are logged with AuditAction.Update.
            await _auditService.LogAsync(_companyIdHolder.CurrentUserName, AuditAction.Update,
                "LeaveRecord", SelectedLeave.Id, $"Rejected leave record ID {SelectedLeave.Id}.");

            await Load();
        }
        catch (InvalidOperationException ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Rejection Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Cancels an approved or pending leave record.
    /// - For pending leave: just marks as cancelled (no balance impact)
    /// - For approved leave: restores the balance.
    /// If the leave is currently in progress, only the remaining unused days are restored (recall scenario).
    /// </summary>
    [RelayCommand]
    private async Task CancelLeave()
    {
        // Works on the all-records selection, so any status can reach this point; already
        // cancelled records stop here with an informational message.
        if (SelectedAllLeave == null) return;
        if (SelectedAllLeave.Status == LeaveStatus.Cancelled)
        {
            System.Windows.MessageBox.Show(
                "This leave record has already been cancelled.",
                "Information",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return;
        }

        // Each branch below compares .Date values against today, so the time of day on stored
        // dates has no effect.
        var today = DateTime.Today;
        string warningMessage;
        // Absence and Unpaid are grouped as salary-only; they take a separate warning and never
        // reach the started/ended date checks.
        var isSalaryOnlyLeave = SelectedAllLeave.LeaveType is LeaveType.Absence or LeaveType.Unpaid;

        // Branch order matters: non-approved first, then salary-only, then future, completed and
        // in-progress. Because of this order, an approved absence that ended last month can still
        // be cancelled, while approved annual leave over the same period is blocked.
        if (SelectedAllLeave.Status is not (LeaveStatus.Approved or LeaveStatus.PartiallyApproved))
        {
            warningMessage = "This will cancel the pending leave application.";
        }
        else if (isSalaryOnlyLeave)
        {
            warningMessage = SelectedAllLeave.LeaveType == LeaveType.Absence
                ? "This will remove the absence record. The salary deduction will not apply if payroll has not yet been processed for this period."
                : "This will cancel the unpaid leave. The salary deduction will not apply if payroll has not yet been processed for this period.";
        }
        else if (SelectedAllLeave.StartDate.Date > today)
        {
            // A start date after today means nothing has been used yet.
            warningMessage = "This leave has NOT started yet. All leave days will be restored to the employee's balance.";
        }
        else if (SelectedAllLeave.EndDate.Date < today)
        {
            // Leave has fully completed — days already taken, nothing remains to restore
            var completionMessage =
                $"Cannot cancel leave for {SelectedAllLeave.Employee?.FirstName} {SelectedAllLeave.Employee?.LastName}.\n\n" +
                $"Period: {SelectedAllLeave.StartDate:dd/MM/yyyy} to {SelectedAllLeave.EndDate:dd/MM/yyyy} (inclusive)\n" +
                $"Type: {SelectedAllLeave.LeaveType}, Days: {SelectedAllLeave.TotalDays}\n\n" +
                $"This leave ended on {SelectedAllLeave.EndDate:dd/MM/yyyy} and has been fully taken.\n" +
                $"Completed leave cannot be reversed.\n\n" +
                $"Would you like to open the Correction form to adjust this employee's leave dates?";

            // Completed paid leave is never sent to the service; the only way forward offered is
            // the correction dialog, pre-filled with this record.
            var r = System.Windows.MessageBox.Show(
                completionMessage,
                "Cannot Cancel",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            if (r == System.Windows.MessageBoxResult.Yes)
            {
                OpenAdjustBalanceForLeave(SelectedAllLeave);
            }
            return;
        }
        else
        {
            // Leave is currently in progress — this is a recall
            warningMessage = "This leave is CURRENTLY IN PROGRESS. This is a recall — the employee will return to work today.\n\n" +
                "Days already taken will remain on the balance. Only the remaining unused days will be restored.";
        }

        var confirmMessage =
            $"Cancel leave record for {SelectedAllLeave.Employee?.FirstName} {SelectedAllLeave.Employee?.LastName}?\n\n" +
            $"Type: {SelectedAllLeave.LeaveType}\n" +
            $"Period: {SelectedAllLeave.StartDate:dd/MM/yyyy} to {SelectedAllLeave.EndDate:dd/MM/yyyy} (inclusive)\n" +
            $"Days: {SelectedAllLeave.TotalDays}\n" +
            $"Status: {SelectedAllLeave.Status}\n\n" +
            $"{warningMessage}";

        var result = System.Windows.MessageBox.Show(
            confirmMessage,
            "Confirm Cancellation",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        // Anything but Yes leaves the record untouched.
        if (result != System.Windows.MessageBoxResult.Yes) return;

        try
        {
            // Both values are taken before the service call so the pre-cancellation figures
            // survive whatever the call does to the record.
            var originalDays = SelectedAllLeave.TotalDays;
            var wasApproved = SelectedAllLeave.Status is LeaveStatus.Approved or LeaveStatus.PartiallyApproved;
            var cancelled = await _leaveService.CancelLeaveAsync(SelectedAllLeave.Id, _companyIdHolder.CurrentUserName, "Cancelled by admin");

            // With the service's returned TotalDays as the days served: a 10-day leave returned
            // with 4 gives daysRecalled = 6.
            var daysRecalled = originalDays - cancelled.TotalDays;
            // Salary-only leave gets a re-processing reminder; approved paid leave gets "all
            // restored" when the returned TotalDays is not below the original, otherwise the
            // recall split; pending leave gets no note.
            var balanceNote = isSalaryOnlyLeave
                ? "\n\nIf payroll has already been processed for this period, you must re-process it for the change to take effect."
                : wasApproved ? (
                    cancelled.TotalDays >= originalDays
                        ? " All leave days have been restored to the balance."
                        : $" Recall: {cancelled.TotalDays} day(s) served, {daysRecalled} day(s) restored to balance.")
                : "";

            await _auditService.LogAsync(_companyIdHolder.CurrentUserName, AuditAction.Cancel,
                "LeaveRecord", cancelled.Id,
                $"Cancelled {cancelled.LeaveType} leave record ID {cancelled.Id} for employee ID {cancelled.EmployeeId}. " +
                $"Original: {originalDays} days, Served: {cancelled.TotalDays} days, Restored: {daysRecalled} days.{balanceNote}");

            // Reload comes before the success message, so the lists are already updated when it
            // appears.
            await Load();
            System.Windows.MessageBox.Show(
                "Leave record cancelled successfully." + balanceNote,
                "Leave Cancelled",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
        catch (InvalidOperationException ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Cancellation Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task LoadBalance()
    {
        // No selection clears the shown balance without calling the service.
        if (SelectedEmployeeId <= 0)
        {
            SelectedEmployeeBalance = null;
            return;
        }

        try
        {
            // Emptied first, so a failed load does not leave the previous employee's balance shown.
            SelectedEmployeeBalance = null;
            // Initialization runs before the read so that an employee without a balance row for
            // this year gets one first.
            await _leaveService.InitializeLeaveBalanceAsync(SelectedEmployeeId, DateTime.Today.Year);
            SelectedEmployeeBalance = await _leaveService.GetLeaveBalanceAsync(SelectedEmployeeId, DateTime.Today.Year);
        }
        catch (InvalidOperationException ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Leave Balance Warning",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Records an absence for salary deduction purposes only.
    /// Does NOT affect leave balances. Auto-approved immediately so it counts toward payroll deduction.
    /// </summary>
    [RelayCommand]
    private async Task RecordAbsence()
    {
        try
        {
            // Validation matches ApplyLeave; a blank reason is replaced with a default text
            // instead of being rejected.
            if (AbsenceEmployeeId <= 0)
            {
                System.Windows.MessageBox.Show("Please select an employee.", "Validation",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            if (AbsenceStartDate > AbsenceEndDate)
            {
                System.Windows.MessageBox.Show("Start date must be before or equal to end date.", "Validation",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Always LeaveType.Absence regardless of SelectedLeaveType, which is what routes it
            // into the salary-only handling elsewhere.
            var absence = new LeaveRecord
            {
                EmployeeId = AbsenceEmployeeId,
                LeaveType = LeaveType.Absence,
                StartDate = AbsenceStartDate,
                EndDate = AbsenceEndDate,
                TotalDays = 0, // Calculated in service
                Reason = string.IsNullOrWhiteSpace(AbsenceReason) ? "Unauthorized absence" : AbsenceReason
            };

            // The approval below uses absence.Id, read from the object after this call.
            await _leaveService.ApplyLeaveAsync(absence);

            // Auto-approve immediately: absence is salary-only and should count toward payroll deduction
            await _leaveService.ApproveLeaveAsync(absence.Id, _companyIdHolder.CurrentUserName);

            // Logged as one Create action although the record was both applied and approved.
            await _auditService.LogAsync(_companyIdHolder.CurrentUserName, AuditAction.Create,
                "LeaveRecord", absence.Id,
                $"Recorded absence for employee ID {AbsenceEmployeeId} ({absence.TotalDays} working days). Salary will be deducted.");

            // The panel closes and lists reload before the confirmation, which reports the
            // TotalDays value present on the object after the service calls.
            IsRecordingAbsence = false;
            await Load();
            System.Windows.MessageBox.Show($"Absence recorded: {absence.TotalDays} working day(s).\n\nThis will be deducted from the employee's salary when payroll is next processed.",
                "Absence Recorded", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (InvalidOperationException ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Absence Validation",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Opens the correction dialog. If a leave is selected in the main DataGrid, pre-fill with its details.
    /// </summary>
    [RelayCommand]
    private void ShowAdjustBalance()
    {
        // The pattern "is Approved or PartiallyApproved" binds before the &&, so pre-filling
        // happens only for a non-null record in one of those two statuses; anything else opens an
        // empty dialog.
        if (SelectedAllLeave != null && SelectedAllLeave.Status is LeaveStatus.Approved or LeaveStatus.PartiallyApproved)
        {
            OpenAdjustBalanceForLeave(SelectedAllLeave);
            return;
        }

        // Every correction field is reset so no earlier correction leaks into a fresh one.
        AdjustLeaveRecords.Clear();
        AdjustSelectedLeave = null;
        AdjustEmployeeId = 0;
        AdjustStartDate = DateTime.Today;
        AdjustEndDate = DateTime.Today;
        AdjustReason = string.Empty;
        AdjustContext = null;
        IsAdjustingBalance = true;
    }

    /// <summary>
    /// Opens the correction dialog pre-filled with the given leave record details.
    /// Admin can then modify the dates and save — the system recalculates balance automatically.
    /// </summary>
    private void OpenAdjustBalanceForLeave(LeaveRecord leave)
    {
        // IsAdjustingBalance is set before AdjustEmployeeId, because the employee-change handler
        // loads the record list only while the dialog is open.
        AdjustLeaveRecords.Clear();
        AdjustSelectedLeave = null;
        AdjustContext = null;
        IsAdjustingBalance = true;

        // Changing this id clears and reloads the record list through OnAdjustEmployeeIdChanged;
        // AdjustSelectedLeave stays null, so the user still has to pick a record before saving.
        AdjustEmployeeId = leave.EmployeeId;
        AdjustStartDate = leave.StartDate;
        AdjustEndDate = leave.EndDate;
        // Same reason text as OnAdjustSelectedLeaveChanged builds, so pre-filled and picked
        // records look alike.
        AdjustReason = $"Correction for {leave.LeaveType} leave (Record #{leave.Id}, originally {leave.StartDate:dd/MM/yyyy} to {leave.EndDate:dd/MM/yyyy})";
        AdjustContext = $"Original: {leave.Employee?.FirstName} {leave.Employee?.LastName} - {leave.LeaveType} leave, {leave.StartDate:dd/MM/yyyy} to {leave.EndDate:dd/MM/yyyy} inclusive ({leave.TotalDays} days)";
    }

    /// <summary>
    /// Loads approved/partially approved leave records for the employee when they change in the correction dialog.
    /// </summary>
    private async Task LoadAdjustLeaveRecordsAsync(int employeeId)
    {
        try
        {
            // Detaches everything, including the records Load attached, before the no-tracking
            // read.
            _context.ChangeTracker.Clear();
            // Only approved or partially approved records of the six adjustable types, newest
            // start date first.
            var records = await _context.LeaveRecords
                .Include(l => l.Employee)
                .AsNoTracking()
                .Where(l => l.EmployeeId == employeeId &&
                    (l.Status == LeaveStatus.Approved || l.Status == LeaveStatus.PartiallyApproved) &&
                    AdjustableLeaveTypesArray.Contains(l.LeaveType))
                .OrderByDescending(l => l.StartDate)
                .ToListAsync();

            AdjustLeaveRecords.Clear();
            foreach (var l in records)
                AdjustLeaveRecords.Add(l);

            // Set only on success; when the query throws, the flag keeps its earlier value and
            // only the error box appears.
            HasNoAdjustLeaveRecords = records.Count == 0;
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("Failed to load leave records: " + ex.Message, "Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Runs only when the value actually changes. Clearing first stops records of the previous
    /// employee from staying selectable while the new list loads.
    /// </summary>
    partial void OnAdjustEmployeeIdChanged(int value)
    {
        AdjustLeaveRecords.Clear();
        AdjustSelectedLeave = null;
        HasNoAdjustLeaveRecords = false;
        // Started without awaiting, because this partial method cannot be async; the loader
        // catches and reports its own errors. Resetting the id to 0, or changing it while the
        // dialog is closed, never queries.
        if (value > 0 && IsAdjustingBalance)
            _ = LoadAdjustLeaveRecordsAsync(value);
    }

    /// <summary>
    /// Pre-fills the corrected dates and reason when the admin selects a leave record to correct.
    /// </summary>
    partial void OnAdjustSelectedLeaveChanged(LeaveRecord? value)
    {
        // Clearing the selection removes the summary but keeps the dates and reason already in the
        // fields.
        if (value == null)
        {
            AdjustContext = null;
            return;
        }

        // Picking a record overwrites any dates and reason typed before, so edits must be made
        // after selecting.
        AdjustStartDate = value.StartDate;
        AdjustEndDate = value.EndDate;
        AdjustReason = $"Correction for {value.LeaveType} leave (Record #{value.Id}, originally {value.StartDate:dd/MM/yyyy} to {value.EndDate:dd/MM/yyyy})";
        AdjustContext = $"Original: {value.Employee?.FirstName} {value.Employee?.LastName} - {value.LeaveType} leave, {value.StartDate:dd/MM/yyyy} to {value.EndDate:dd/MM/yyyy} inclusive ({value.TotalDays} days)";
    }

    [RelayCommand]
    private void CancelAdjustBalance()
    {
        // Setting AdjustEmployeeId to 0 fires its change handler, which clears the list again but
        // does not query.
        AdjustLeaveRecords.Clear();
        AdjustSelectedLeave = null;
        AdjustEmployeeId = 0;
        AdjustContext = null;
        HasNoAdjustLeaveRecords = false;
        IsAdjustingBalance = false;
    }

    /// <summary>
    /// Corrects an existing leave record's dates. Balance is recalculated automatically.
    /// </summary>
    [RelayCommand]
    private async Task AdjustBalance()
    {
        try
        {
            // All three checks run before the confirmation prompt; an empty or whitespace-only
            // reason is refused.
            if (AdjustSelectedLeave == null)
            {
                System.Windows.MessageBox.Show("Please select a leave record to correct.", "Validation",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            if (AdjustStartDate > AdjustEndDate)
            {
                System.Windows.MessageBox.Show("Corrected start date must be before or equal to end date.", "Validation",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(AdjustReason))
            {
                System.Windows.MessageBox.Show("A reason is required for leave corrections.", "Validation",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // This record came from a no-tracking query, so its dates and TotalDays still hold the
            // pre-correction values used for the audit text and the difference below.
            var leave = AdjustSelectedLeave;

            var confirmMessage =
                $"Correct {leave.LeaveType} leave record #{leave.Id}?\n\n" +
                $"Original period: {leave.StartDate:dd/MM/yyyy} to {leave.EndDate:dd/MM/yyyy} (inclusive, {leave.TotalDays} days)\n" +
                $"Corrected period: {AdjustStartDate:dd/MM/yyyy} to {AdjustEndDate:dd/MM/yyyy} (inclusive)\n\n" +
                $"The balance will be recalculated automatically.\n\n" +
                $"Reason: {AdjustReason}";

            var r = System.Windows.MessageBox.Show(confirmMessage, "Confirm Leave Correction",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
            if (r != System.Windows.MessageBoxResult.Yes) return;

            // Only the id, new dates, reason and user go to the service; the returned record
            // supplies the new day count.
            var corrected = await _leaveService.CorrectLeaveRecordAsync(
                leave.Id, AdjustStartDate, AdjustEndDate, AdjustReason, _companyIdHolder.CurrentUserName);

            // Positive means more days charged: original 5 and corrected 3 give -2, written as
            // "-2d" by the +#;-#;0 format and shown as "restored by 2 day(s)".
            var daysDiff = corrected.TotalDays - leave.TotalDays;

            await _auditService.LogAsync(_companyIdHolder.CurrentUserName, AuditAction.Update,
                "LeaveRecord", leave.Id,
                $"Corrected {leave.LeaveType} leave record #{leave.Id} for employee ID {leave.EmployeeId}. " +
                $"Original: {leave.StartDate:dd/MM/yyyy}-{leave.EndDate:dd/MM/yyyy} ({leave.TotalDays}d), " +
                $"Corrected: {AdjustStartDate:dd/MM/yyyy}-{AdjustEndDate:dd/MM/yyyy} ({corrected.TotalDays}d), " +
                $"Balance change: {daysDiff:+#;-#;0}d. Reason: {AdjustReason}");

            // The dialog state is reset the same way as CancelAdjustBalance before the reload.
            AdjustLeaveRecords.Clear();
            AdjustSelectedLeave = null;
            AdjustEmployeeId = 0;
            AdjustContext = null;
            HasNoAdjustLeaveRecords = false;
            IsAdjustingBalance = false;
            await Load();

            // A negative difference means days came back to the balance, a positive one means more
            // were taken, and zero leaves the "by n day(s)" part out.
            var balanceChange = daysDiff < 0 ? "restored" : daysDiff > 0 ? "deducted" : "unchanged";
            System.Windows.MessageBox.Show(
                $"Leave record corrected successfully.\n\n" +
                $"New period: {corrected.StartDate:dd/MM/yyyy} to {corrected.EndDate:dd/MM/yyyy} (inclusive, {corrected.TotalDays} working days)\n" +
                $"Balance {balanceChange}{(daysDiff != 0 ? $" by {Math.Abs(daysDiff)} day(s)." : ".")}",
                "Correction Complete", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (InvalidOperationException ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Correction Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }
}
