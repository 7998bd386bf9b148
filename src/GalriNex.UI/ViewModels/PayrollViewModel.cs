/*
 * Drives the payroll screen: it lists the company's payroll periods, takes a period through
 * create, process, approve, paid, reverse and delete, shows its entries, edits attendance for
 * casual employees and prints all payslips. Most state-changing commands follow one path. They
 * check SelectedPeriod and its status, ask for confirmation, call IPayrollService, write an audit
 * record with CompanyIdHolder.CurrentUserName, then reload the periods through Load and select the
 * period again by Id. Results go to StatusMessage through SetStatus, which clears it after a
 * delay. Failures show a message box, and IsLoading is reset in each command's finally block.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;

namespace GalriNex.UI.ViewModels;

public partial class PayrollViewModel : ObservableObject
{
    /// <summary>
    /// Service handles are kept for the object's lifetime; the company id is read through
    /// _getCompanyId on each call, so every load or create uses the id current at that moment.
    /// </summary>
    private readonly IPayrollService _payrollService;
    private readonly IReportService _reportService;
    private readonly IAuditService _auditService;
    private readonly CompanyIdHolder _companyIdHolder;
    private readonly Func<int> _getCompanyId;
    /// <summary>
    /// Holds the token for the pending clear of StatusMessage; SetStatus cancels and replaces it
    /// each time it posts a message.
    /// </summary>
    private System.Threading.CancellationTokenSource? _statusCts;

    /// <summary>
    /// Set true around service calls and reset in finally blocks; Load also resets it in its own
    /// finally, so a command that calls Load sees the flag cleared before its remaining steps run.
    /// </summary>
    [ObservableProperty] private bool _isLoading;
    /// <summary>
    /// Target of most commands; it is reassigned from the reloaded PayrollPeriods by Id, never kept
    /// from before a reload.
    /// </summary>
    [ObservableProperty] private PayrollPeriod? _selectedPeriod;
    /// <summary>
    /// ViewPayslip does nothing while this is null.
    /// </summary>
    [ObservableProperty] private PayrollEntry? _selectedEntry;

    // Create period form fields
    [ObservableProperty] private int _newPayrollYear = DateTime.Now.Year;
    /// <summary>
    /// Month defaults to the current month as 1 to 12 and is sent unchanged to
    /// CreatePayrollPeriodAsync.
    /// </summary>
    [ObservableProperty] private int _newPayrollMonth = DateTime.Now.Month;
    /// <summary>
    /// A static helper is used because field initializers cannot call instance members.
    /// </summary>
    [ObservableProperty] private int _newPayrollWeek = GetCurrentWeek();
    /// <summary>
    /// With the default Monthly, CreatePeriod sends no week number.
    /// </summary>
    [ObservableProperty] private PayFrequency _newPayFrequency = PayFrequency.Monthly;

    /// <summary>
    /// Example: if January 1 is a Wednesday, January 1 to 5 form week 1 and Monday January 6 starts
    /// week 2; a leap year that starts on Sunday reaches week 54 on December 31.
    /// </summary>
    private static int GetCurrentWeek()
    {
        // Numbered as CreatePayrollPeriodAsync counts weeks of the calendar year sent with it:
        // week 1 holds January 1 and each later week starts on a Monday.
        return System.Globalization.CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(DateTime.Today,
            System.Globalization.CalendarWeekRule.FirstDay, DayOfWeek.Monday);
    }

    // Payslip viewer
    [ObservableProperty] private bool _isCreatingPeriod;
    /// <summary>
    /// Only toggled by ViewPayslip and ClosePayslip.
    /// </summary>
    [ObservableProperty] private bool _isViewingPayslip;
    [ObservableProperty] private string _payslipContent = string.Empty;

    // Status feedback
    [ObservableProperty] private string _statusMessage = string.Empty;

    // Attendance editing for CASUAL / DAILY employees
    [ObservableProperty] private bool _isEditingAttendance;
    /// <summary>
    /// ShowAttendance rebuilds these rows and SaveAttendance reads them back; CancelAttendance
    /// leaves them in place until the next rebuild.
    /// </summary>
    public ObservableCollection<AttendanceRow> AttendanceRows { get; } = new();

    /// <summary>
    /// A new array is built on every read of the property.
    /// </summary>
    public Array Months => new[] { "January", "February", "March", "April", "May", "June",
                                    "July", "August", "September", "October", "November", "December" };
    /// <summary>
    /// Lists every declared PayFrequency value for a picker.
    /// </summary>
    public Array PayFrequencyValues => Enum.GetValues(typeof(PayFrequency));

    /// <summary>
    /// Refilled by Load and replaced as a whole each time.
    /// </summary>
    public ObservableCollection<PayrollPeriod> PayrollPeriods { get; } = new();
    public ObservableCollection<PayrollEntry> PayrollEntries { get; } = new();

    /// <summary>
    /// Only stores dependencies; nothing is fetched until Load runs, for example through the
    /// generated LoadCommand.
    /// </summary>
    public PayrollViewModel(IPayrollService payrollService, IReportService reportService,
        IAuditService auditService, CompanyIdHolder companyIdHolder, Func<int> getCompanyId)
    {
        _payrollService = payrollService;
        _reportService = reportService;
        _auditService = auditService;
        _companyIdHolder = companyIdHolder;
        _getCompanyId = getCompanyId;
    }

    /// <summary>
    /// Clear runs only after the fetch succeeds, so a failed load leaves the previous list on
    /// screen.
    /// </summary>
    [RelayCommand]
    private async Task Load()
    {
        IsLoading = true;
        try
        {
            var periods = await _payrollService.GetPayrollPeriodsAsync(_getCompanyId());
            PayrollPeriods.Clear();
            foreach (var p in periods) PayrollPeriods.Add(p);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Error loading payroll periods: {ex.Message}", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// The create form stays open on failure, because IsCreatingPeriod is cleared only after the
    /// service call returns.
    /// </summary>
    [RelayCommand]
    private async Task CreatePeriod()
    {
        try
        {
            IsLoading = true;
            // Monthly periods carry no week number. Weekly periods send the week number taken from
            // the form.
            int? week = NewPayFrequency == PayFrequency.Monthly ? null : NewPayrollWeek;
            var period = await _payrollService.CreatePayrollPeriodAsync(_getCompanyId(), NewPayrollYear, NewPayrollMonth, NewPayFrequency, week);
            IsCreatingPeriod = false;
            // The audit record is written only after creation succeeded and uses the Id and name
            // the service returned.
            await _auditService.LogAsync(_companyIdHolder.CurrentUserName, AuditAction.Create, nameof(PayrollPeriod), period.Id, $"Created payroll period '{period.PeriodName}'.");
            await Load();
            // Selects the new period in the refreshed list; if the reload failed, no match is
            // found and the selection becomes null.
            SelectedPeriod = PayrollPeriods.FirstOrDefault(p => p.Id == period.Id);
            SetStatus($"Payroll period '{period.PeriodName}' created successfully.");
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// A pre-flight attendance check comes first and never blocks processing on its own failure; an
    /// explicit confirmation always follows.
    /// </summary>
    [RelayCommand]
    private async Task ProcessPayroll()
    {
        if (SelectedPeriod == null) return;

        // Pre-flight: warn if casual employees have no attendance entered
        try
        {
            // Returns how many casual employees the period covers and how many of them have
            // attendance recorded.
            var (casualCount, attendedCount) = await _payrollService.GetAttendanceStatusAsync(
                SelectedPeriod.Id,
                _getCompanyId(),
                SelectedPeriod.StartDate,
                SelectedPeriod.EndDate,
                SelectedPeriod.PayFrequency);

            // Example: 5 casual employees with 3 attended gives a shortfall of 2, shown as "2 of
            // 5".
            if (casualCount > 0 && attendedCount < casualCount)
            {
                var shortfall = casualCount - attendedCount;
                var choice = System.Windows.MessageBox.Show(
                    $"{shortfall} of {casualCount} casual/daily employee(s) have no attendance entered for this period.\n\n" +
                    $"• Click Yes to open Attendance entry first\n" +
                    $"• Click No to process anyway (casuals will use their default days/week)\n" +
                    $"• Click Cancel to abort",
                    "Attendance Not Entered",
                    System.Windows.MessageBoxButton.YesNoCancel,
                    System.Windows.MessageBoxImage.Warning);
                // Yes opens the attendance editor and stops without processing; No falls through
                // to the normal confirmation; Cancel, or closing the box, aborts.
                if (choice == System.Windows.MessageBoxResult.Yes)
                {
                    await ShowAttendance();
                    return;
                }
                else if (choice == System.Windows.MessageBoxResult.Cancel)
                    return;
            }
        }
        catch { /* ignore — don't block processing for a check failure */ }

        // This confirmation appears whether or not the attendance warning was shown.
        if (System.Windows.MessageBox.Show($"Process payroll for {SelectedPeriod.PeriodName}?\n\nThis will calculate pay for all active {SelectedPeriod.PayFrequency} employees.",
            "Confirm Processing", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
            return;

        IsLoading = true;
        try
        {
            // The service returns the processed period, whose TotalEmployees and TotalNetPay feed
            // the audit text and status.
            var period = await _payrollService.ProcessPayrollAsync(SelectedPeriod.Id);
            // Entries load before the period list; if this throws, the catch below runs and no
            // audit record is written.
            await LoadEntries(period.Id);
            await _auditService.LogAsync(_companyIdHolder.CurrentUserName, AuditAction.Process, nameof(PayrollPeriod), period.Id,
                $"Processed payroll '{period.PeriodName}': {period.TotalEmployees} employees, Net Pay KES {period.TotalNetPay:N2}.");
            await Load();
            SelectedPeriod = PayrollPeriods.FirstOrDefault(p => p.Id == period.Id);
            SetStatus($"Payroll processed. {period.TotalEmployees} employees, Net Pay: KES {period.TotalNetPay:N2}");
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Error processing payroll: {ex.Message}", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// No status is checked here, so whether a period can be approved is left to
    /// ApprovePayrollAsync.
    /// </summary>
    [RelayCommand]
    private async Task ApprovePayroll()
    {
        if (SelectedPeriod == null) return;
        if (System.Windows.MessageBox.Show($"Approve payroll for {SelectedPeriod.PeriodName}?", "Confirm Approval",
            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
            return;

        IsLoading = true;
        try
        {
            // Id and name are copied before the awaits so the audit, reselection and status text
            // refer to this period even if SelectedPeriod changes meanwhile.
            var periodId = SelectedPeriod.Id;
            var periodName = SelectedPeriod.PeriodName;
            // The current user name is passed to the service as the approver.
            await _payrollService.ApprovePayrollAsync(periodId, _companyIdHolder.CurrentUserName);
            await _auditService.LogAsync(_companyIdHolder.CurrentUserName, AuditAction.Approve, nameof(PayrollPeriod), periodId,
                $"Approved payroll '{periodName}'.");
            await Load();
            SelectedPeriod = PayrollPeriods.FirstOrDefault(p => p.Id == periodId);
            SetStatus($"Payroll for {periodName} approved.");
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private async Task MarkAsPaid()
    {
        if (SelectedPeriod == null) return;
        // Checked against the status of the period object loaded in memory; any status other than
        // Approved is refused before confirmation.
        if (SelectedPeriod.Status != PayrollStatus.Approved)
        {
            System.Windows.MessageBox.Show("Only approved payrolls can be marked as paid.", "Validation", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        if (System.Windows.MessageBox.Show($"Mark payroll for {SelectedPeriod.PeriodName} as PAID?\n\nThis indicates salaries have been disbursed.",
            "Confirm Payment", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
            return;

        IsLoading = true;
        try
        {
            var periodId = SelectedPeriod.Id;
            var periodName = SelectedPeriod.PeriodName;
            // The user name is passed along with the period Id, as in approval.
            await _payrollService.MarkAsPaidAsync(periodId, _companyIdHolder.CurrentUserName);
            await _auditService.LogAsync(_companyIdHolder.CurrentUserName, AuditAction.Update, nameof(PayrollPeriod), periodId, $"Marked payroll '{periodName}' as paid.");
            await Load();
            SelectedPeriod = PayrollPeriods.FirstOrDefault(p => p.Id == periodId);
            SetStatus($"Payroll for {periodName} marked as paid.");
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private async Task ReversePayroll()
    {
        if (SelectedPeriod == null) return;
        // Every status other than Draft may be reversed.
        if (SelectedPeriod.Status == PayrollStatus.Draft)
        {
            System.Windows.MessageBox.Show("This payroll period is already in Draft status and has nothing to reverse.", "Cannot Reverse", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        if (System.Windows.MessageBox.Show($"Reverse payroll for {SelectedPeriod.PeriodName}?\n\nThis will remove all entries and return to Draft status.",
            "Confirm Reversal", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
            return;

        IsLoading = true;
        try
        {
            var periodId = SelectedPeriod.Id;
            var periodName = SelectedPeriod.PeriodName;
            await _payrollService.ReversePayrollAsync(periodId, _companyIdHolder.CurrentUserName);
            // Cleared locally because reversal removes the period's entries, so the grid would
            // otherwise show deleted rows.
            PayrollEntries.Clear();
            await _auditService.LogAsync(_companyIdHolder.CurrentUserName, AuditAction.Reverse, nameof(PayrollPeriod), periodId, $"Reversed payroll '{periodName}'.");
            await Load();
            SelectedPeriod = PayrollPeriods.FirstOrDefault(p => p.Id == periodId);
            SetStatus($"Payroll reversed to Draft.");
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private async Task DeletePeriod()
    {
        if (SelectedPeriod == null) return;
        // Only Draft periods pass; a processed period must be reversed first.
        if (SelectedPeriod.Status != PayrollStatus.Draft)
        {
            System.Windows.MessageBox.Show("Only Draft payroll periods can be deleted.\n\nTo delete a processed period, reverse it first.", "Cannot Delete", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        if (System.Windows.MessageBox.Show($"Permanently delete payroll period '{SelectedPeriod.PeriodName}'?\n\nThis action cannot be undone.",
            "Confirm Deletion", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
            return;

        IsLoading = true;
        try
        {
            var periodName = SelectedPeriod.PeriodName;
            var periodId = SelectedPeriod.Id;
            await _payrollService.DeletePayrollPeriodAsync(periodId);
            // The entries belonged to the deleted period, so the grid is emptied.
            PayrollEntries.Clear();
            await _auditService.LogAsync(_companyIdHolder.CurrentUserName, AuditAction.Delete, nameof(PayrollPeriod), periodId, $"Deleted payroll period '{periodName}'.");
            await Load();
            // The period no longer exists, so nothing is reselected.
            SelectedPeriod = null;
            SetStatus($"Payroll period '{periodName}' deleted.");
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Runs without toggling IsLoading and reports its own errors, because LoadEntries does not
    /// catch them.
    /// </summary>
    [RelayCommand]
    private async Task ViewPeriodEntries()
    {
        if (SelectedPeriod == null) return;
        try { await LoadEntries(SelectedPeriod.Id); }
        catch (Exception ex) { System.Windows.MessageBox.Show($"Error loading payroll entries: {ex.Message}", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
    }

    /// <summary>
    /// Only sets the viewing flag; nothing is fetched here.
    /// </summary>
    [RelayCommand]
    private void ViewPayslip()
    {
        if (SelectedEntry == null) return;
        IsViewingPayslip = true;
    }

    [RelayCommand]
    private void ClosePayslip() => IsViewingPayslip = false;

    /// <summary>
    /// Payslips arrive as one text blob; it is rendered as monospace lines sized to fit the page
    /// width and sent to the chosen printer.
    /// </summary>
    [RelayCommand]
    private async Task PrintAllPayslips()
    {
        if (SelectedPeriod == null) return;
        IsLoading = true;
        try
        {
            var payslipBytes = await _reportService.GenerateAllPayslipsAsync(SelectedPeriod.Id);
            // An empty result means the period has no payslips, so nothing is printed.
            if (payslipBytes.Length == 0)
            {
                System.Windows.MessageBox.Show("No payslips available for this period. Process payroll first.", "No Data", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            var content = System.Text.Encoding.UTF8.GetString(payslipBytes);
            var printDialog = new System.Windows.Controls.PrintDialog();
            // ShowDialog returns a nullable bool; when the dialog is cancelled, nothing is
            // printed, audited or reported.
            if (printDialog.ShowDialog() == true)
            {
                // Trimming each line later also removes a trailing '\r' when the text uses CRLF
                // endings.
                var lines = content.Split('\n');
                // Split always returns at least one element, so Max has input; if every line is
                // blank, maxLen is 0.
                int maxLen = lines.Max(l => l.TrimEnd().Length);
                double printableWidth = printDialog.PrintableAreaWidth;
                double printableHeight = printDialog.PrintableAreaHeight;

                // Calculate font size: use measured char width of Consolas (~0.6 of font size) to fit
                double margin = 40;
                double contentWidth = printableWidth - (margin * 2);
                double monospaceCharRatio = 0.6;
                // Example: a width of 816 leaves 736 after margins; 80 characters gives 736/48 =
                // 15.3, capped to 12; 300 characters gives 4.1, raised to 5, and longer lines
                // wrap. A maxLen of 0 gives +Infinity, which the cap brings to 12.
                double fontSize = contentWidth / (maxLen * monospaceCharRatio);
                fontSize = Math.Min(fontSize, 12);
                fontSize = Math.Max(fontSize, 5);

                // A ColumnWidth of double.MaxValue keeps the FlowDocument in one column across the
                // page instead of splitting it into columns.
                var doc = new System.Windows.Documents.FlowDocument
                {
                    FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                    FontSize = fontSize,
                    PagePadding = new System.Windows.Thickness(margin, 30, margin, 30),
                    PageWidth = printableWidth,
                    PageHeight = printableHeight,
                    ColumnWidth = double.MaxValue
                };
                foreach (var line in lines)
                {
                    // Each line is its own zero-margin paragraph, so spacing comes only from
                    // LineHeight at 1.2 times the font size.
                    var para = new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(line.TrimEnd()))
                    {
                        Margin = new System.Windows.Thickness(0),
                        LineHeight = fontSize * 1.2
                    };
                    doc.Blocks.Add(para);
                }
                var paginator = ((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator;
                // The paginator's page size is set to the printer's printable area so pages match
                // what the dialog reported.
                paginator.PageSize = new System.Windows.Size(printableWidth, printableHeight);
                printDialog.PrintDocument(paginator, $"Payslips - {SelectedPeriod.PeriodName}");
                // The audit record is written after PrintDocument returns, and only on the path
                // where the dialog was confirmed.
                await _auditService.LogAsync(_companyIdHolder.CurrentUserName, AuditAction.Print, "Payslips", SelectedPeriod.Id, $"Printed all payslips for '{SelectedPeriod.PeriodName}'.");
                SetStatus($"All payslips for {SelectedPeriod.PeriodName} sent to printer.");
            }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Error printing payslips: {ex.Message}", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// The create and cancel commands only toggle the form's visibility.
    /// </summary>
    [RelayCommand] private void ShowCreatePeriod() => IsCreatingPeriod = true;
    [RelayCommand] private void CancelCreatePeriod() => IsCreatingPeriod = false;

    /// <summary>
    /// Also reached from ProcessPayroll's Yes choice; it handles its own errors, so that caller
    /// simply returns afterwards.
    /// </summary>
    [RelayCommand]
    private async Task ShowAttendance()
    {
        if (SelectedPeriod == null) return;
        // Attendance can be edited only while the period is Draft.
        if (SelectedPeriod.Status != PayrollStatus.Draft)
        {
            System.Windows.MessageBox.Show("Attendance can only be edited for Draft periods.", "Info", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        try
        {
            IsLoading = true;
            var employees = await _payrollService.GetCasualEmployeesForPeriodAsync(
                _getCompanyId(), SelectedPeriod.StartDate, SelectedPeriod.EndDate, SelectedPeriod.PayFrequency);
            // Saved records are keyed by employee; ToDictionary throws on a duplicate EmployeeId,
            // which lands in the catch below.
            var existing = (await _payrollService.GetAttendanceRecordsAsync(SelectedPeriod.Id))
                .ToDictionary(a => a.EmployeeId);

            AttendanceRows.Clear();
            foreach (var emp in employees)
            {
                // rec stays null when the employee has no saved record, and every row field from
                // it falls back to 0 or empty.
                existing.TryGetValue(emp.Id, out var rec);
                // Missing daily or hourly rates show as 0; HasSavedRecord lets SaveAttendance
                // rewrite a record that is edited down to zero.
                AttendanceRows.Add(new AttendanceRow
                {
                    EmployeeId = emp.Id,
                    EmployeeNumber = emp.EmployeeNumber,
                    EmployeeName = $"{emp.FirstName} {emp.LastName}",
                    PayRateType = emp.PayRateType,
                    DailyRate = emp.DailyRate ?? 0,
                    HourlyRate = emp.HourlyRate ?? 0,
                    HasSavedRecord = rec != null,
                    DaysWorked = rec?.DaysWorked ?? 0,
                    HoursWorked = rec?.HoursWorked ?? 0,
                    Notes = rec?.Notes ?? string.Empty
                });
            }

            // With no eligible employees the editor is not opened and the empty row list stays.
            if (AttendanceRows.Count == 0)
            {
                System.Windows.MessageBox.Show("No casual/daily-rated employees found for this period's pay frequency.", "Info", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            IsEditingAttendance = true;
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Error loading attendance: {ex.Message}", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Closes the editor without saving; the edited rows remain until ShowAttendance rebuilds them.
    /// </summary>
    [RelayCommand]
    private void CancelAttendance() => IsEditingAttendance = false;

    [RelayCommand]
    private async Task SaveAttendance()
    {
        if (SelectedPeriod == null) return;
        try
        {
            IsLoading = true;
            // Rows where both days and hours are 0 are skipped unless a record was saved
            // earlier, so a row corrected to zero overwrites that record.
            static bool IsSaved(AttendanceRow r) => r.DaysWorked > 0 || r.HoursWorked > 0 || r.HasSavedRecord;
            // Rows are saved one at a time; if one fails, earlier rows stay saved and the editor
            // stays open with the error shown.
            foreach (var row in AttendanceRows)
            {
                if (IsSaved(row))
                {
                    await _payrollService.SaveAttendanceRecordAsync(new AttendanceRecord
                    {
                        EmployeeId = row.EmployeeId,
                        PayrollPeriodId = SelectedPeriod.Id,
                        DaysWorked = row.DaysWorked,
                        HoursWorked = row.HoursWorked,
                        Notes = row.Notes
                    });
                }
            }
            IsEditingAttendance = false;
            // The count reuses the same predicate. Example: two rows with days, one zeroed row
            // saved earlier and one untouched zero row give "3 employee(s)".
            SetStatus($"Attendance saved for {AttendanceRows.Count(IsSaved)} employee(s).");
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Error saving attendance: {ex.Message}", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Shows a message and clears it after clearAfterSeconds, unless a newer message arrives first.
    /// </summary>
    private void SetStatus(string message, int clearAfterSeconds = 5)
    {
        StatusMessage = message;
        // Cancel any previously pending clear
        _statusCts?.Cancel();
        // Each call gets its own source, so cancelling it affects only this message's pending
        // clear.
        _statusCts = new System.Threading.CancellationTokenSource();
        var token = _statusCts.Token;
        // The continuation runs only if the delay finishes uncancelled, and it marshals to the UI
        // dispatcher from the thread pool. Example: messages posted at 0 s and 3 s leave the
        // second one shown until 8 s.
        _ = Task.Delay(TimeSpan.FromSeconds(clearAfterSeconds), token)
            .ContinueWith(_ => System.Windows.Application.Current.Dispatcher.Invoke(() => StatusMessage = string.Empty),
                      token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
    }

    /// <summary>
    /// Exceptions are left to callers; the grid is cleared only after the fetch succeeds.
    /// </summary>
    private async Task LoadEntries(int periodId)
    {
        var entries = await _payrollService.GetPayrollEntriesAsync(periodId);
        PayrollEntries.Clear();
        foreach (var e in entries) PayrollEntries.Add(e);
    }
}
