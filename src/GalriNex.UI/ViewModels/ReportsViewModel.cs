/*
 * Backs a WPF reports screen. It loads pay periods, active employees, a year list and the report
 * types for the current company, then turns the user's selections into report service calls and
 * shows the returned bytes as text. Generated text is kept in ReportContent, which the export and
 * print commands read, so a report must be generated before either does anything, and closing the
 * report empties it. Export can swap in a CSV version for bank files, and print lays the text out
 * as a monospaced document split on form feeds. Year-end processing counts processed monthly
 * periods and asks for confirmation before calling the payroll service. Load, GenerateReport and
 * RunYearEnd each clear the shared context's change tracker before querying, and each reads the
 * company id through a delegate at call time.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;
using GalriNex.Infrastructure.Data;
using System.Windows;

namespace GalriNex.UI.ViewModels;

public partial class ReportsViewModel : ObservableObject
{
    private readonly IReportService _reportService;
    private readonly IPayrollService _payrollService;
    private readonly IAuditService _auditService;
    /// <summary>
    /// Here the holder supplies only the current user name, which goes to audit entries and
    /// year-end processing; the company id comes from _getCompanyId instead.
    /// </summary>
    private readonly CompanyIdHolder _companyIdHolder;
    private readonly PayrollDbContext _context;
    /// <summary>
    /// Called at the start of each command rather than once in the constructor, so each load,
    /// report or year-end run uses whatever company id the delegate returns at that moment.
    /// </summary>
    private readonly Func<int> _getCompanyId;

    /// <summary>
    /// IsLoading is true for the length of Load, GenerateReport and the confirmed part of
    /// RunYearEnd, and is reset in a finally block so an exception cannot leave it set.
    /// </summary>
    [ObservableProperty] private bool _isLoading;
    /// <summary>
    /// Holds the decoded text of the last generated report; ExportReport and PrintReport return at
    /// once while it is empty.
    /// </summary>
    [ObservableProperty] private string _reportContent = string.Empty;
    [ObservableProperty] private bool _isReportVisible;
    /// <summary>
    /// SelectedPeriod feeds every period-based report, ComparePeriod only the variance report, and
    /// SelectedEmployee the P9 form and the individual payslip.
    /// </summary>
    [ObservableProperty] private PayrollPeriod? _selectedPeriod;
    [ObservableProperty] private PayrollPeriod? _comparePeriod;
    [ObservableProperty] private Employee? _selectedEmployee;

    /// <summary>
    /// Suffix used to identify per-custom-rate report entries in the ReportTypes collection.
    /// e.g. a custom rate named "SHIF" becomes the type "SHIF Report".
    /// </summary>
    private const string CustomRateReportSuffix = " Report";

    public ObservableCollection<PayrollPeriod> PayrollPeriods { get; } = new();
    public ObservableCollection<Employee> Employees { get; } = new();
    public ObservableCollection<int> AvailableYears { get; } = new();
    /// <summary>
    /// Filled by Load with BaseReportTypes first, then one entry per active custom rate name with
    /// CustomRateReportSuffix appended.
    /// </summary>
    public ObservableCollection<string> ReportTypes { get; } = new();

    /// <summary>
    /// The attribute also raises a change notification for IsVarianceReport whenever the selected
    /// type changes, so anything bound to it updates without extra code.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsVarianceReport))]
    private string _selectedReportType = string.Empty;

    /// <summary>
    /// Starts at the current year and is replaced by Load only when it is not in AvailableYears;
    /// the P9 form, the leave report and year-end processing read it.
    /// </summary>
    [ObservableProperty] private int _selectedYear = DateTime.Now.Year;

    public ReportsViewModel(
        IReportService reportService,
        IPayrollService payrollService,
        IAuditService auditService,
        CompanyIdHolder companyIdHolder,
        PayrollDbContext context,
        Func<int> getCompanyId)
    {
        _reportService = reportService;
        _payrollService = payrollService;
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
            // Clear the change tracker so entities still attached from earlier
            // operations don't interfere with the queries below.
            _context.ChangeTracker.Clear();

            var companyId = _getCompanyId();
            var periods = await _payrollService.GetPayrollPeriodsAsync(companyId);
            PayrollPeriods.Clear();
            foreach (var p in periods) PayrollPeriods.Add(p);

            // Only active employees of this company are offered, ordered by EmployeeNumber, so an
            // inactive employee cannot be picked for a P9 form or payslip here.
            var employees = await _context.Employees
                .Where(e => e.CompanyId == companyId && e.IsActive)
                .OrderBy(e => e.EmployeeNumber)
                .ToListAsync();
            Employees.Clear();
            foreach (var e in employees) Employees.Add(e);

            // Available years: distinct from payroll periods + surrounding ±2 range
            var distinctYears = periods.Select(p => p.Year).Distinct();
            var currentYear   = DateTime.Now.Year;
            // With a current year Y, the range adds Y-2 through Y+2. The list therefore always
            // holds those five years plus any other year found on a period, sorted newest first.
            var years = distinctYears
                .Union(Enumerable.Range(currentYear - 2, 5))
                .Distinct()
                .OrderByDescending(y => y)
                .ToList();
            AvailableYears.Clear();
            // Because the list is sorted descending and always contains Y+2, the fallback below
            // picks the newest year, at least Y+2, and the FirstOrDefault default is never used.
            foreach (var y in years) AvailableYears.Add(y);

            // Default selection: first available year when the selected one is not listed
            if (!AvailableYears.Contains(SelectedYear))
                SelectedYear = AvailableYears.FirstOrDefault(currentYear);

            // ReportTypes is rebuilt on every load, so custom rates activated or deactivated since
            // the last load appear or disappear.
            ReportTypes.Clear();
            foreach (var t in BaseReportTypes) ReportTypes.Add(t);

            // Add per-custom-rate report entries dynamically
            var customRates = await _context.CustomStatutoryRates
                .Where(r => r.IsActive)
                .OrderBy(r => r.Name)
                .Select(r => r.Name)
                .Distinct()
                .ToListAsync();
            // These suffixed names are recognised again in GenerateReport's default branch by the
            // same suffix.
            foreach (var name in customRates)
                ReportTypes.Add(name + CustomRateReportSuffix);
        }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private async Task GenerateReport()
    {
        IsLoading = true;
        try
        {
            // Clear tracker before generating reports to avoid stale tracked
            // instances interfering with the report queries.
            _context.ChangeTracker.Clear();

            // Starting from an empty array means any case whose guard fails, or an unmatched type,
            // ends with length 0 and shows the "No Data" message rather than an error.
            byte[] data = [];
            var companyId = _getCompanyId();

            // A false when-guard drops through to default, which ignores base types. For example,
            // "Payroll Summary" with no period selected reaches default and ends with "No Data".
            switch (SelectedReportType)
            {
                case "Payroll Summary" when SelectedPeriod is not null:
                    data = await _reportService.GeneratePayrollSummaryAsync(SelectedPeriod.Id);
                    break;
                case "Payroll Register" when SelectedPeriod is not null:
                    data = await _reportService.GeneratePayrollRegisterAsync(SelectedPeriod.Id);
                    break;
                case "Department Summary" when SelectedPeriod is not null:
                    data = await _reportService.GenerateDepartmentSummaryAsync(SelectedPeriod.Id);
                    break;
                case "P9 Form (Tax Deduction Card)" when SelectedEmployee is not null:
                    data = await _reportService.GenerateP9FormAsync(SelectedEmployee.Id, SelectedYear);
                    break;
                case "P10 (Monthly PAYE Return)" when SelectedPeriod is not null:
                    // The P10 return is requested by company, year and month taken from the
                    // selected period, not by period id.
                    data = await _reportService.GenerateP10ReportAsync(companyId, SelectedPeriod.Year, SelectedPeriod.Month);
                    break;
                case "SHIF Report" when SelectedPeriod is not null:
                    data = await _reportService.GenerateSHIFReportAsync(SelectedPeriod.Id);
                    break;
                case "NSSF Report" when SelectedPeriod is not null:
                    data = await _reportService.GenerateNSSFReportAsync(SelectedPeriod.Id);
                    break;
                case "Housing Levy Report" when SelectedPeriod is not null:
                    data = await _reportService.GenerateHousingLevyReportAsync(SelectedPeriod.Id);
                    break;
                case "Bank Payment File" when SelectedPeriod is not null:
                    data = await _reportService.GenerateBankFileAsync(SelectedPeriod.Id);
                    break;
                case "Payslip (Individual)" when SelectedEmployee is not null && SelectedPeriod is not null:
                    // Look up the actual PayrollEntry — NOT the PayrollPeriod ID
                    var entry = await _payrollService.GetEmployeePayrollEntry(SelectedEmployee.Id, SelectedPeriod.Id);
                    // When the employee has no entry in that period, data stays empty and the "No
                    // Data" message follows.
                    if (entry is not null)
                        data = await _reportService.GeneratePayslipAsync(entry.Id);
                    break;
                case "Payslips (All Employees)" when SelectedPeriod is not null:
                    data = await _reportService.GenerateAllPayslipsAsync(SelectedPeriod.Id);
                    break;
                // Headcount, leave and loan reports need no period or employee, so these cases
                // have no guard and always run when chosen.
                case "Headcount Report":
                    data = await _reportService.GenerateHeadcountReportAsync(companyId);
                    break;
                case "Leave Report":
                    data = await _reportService.GenerateLeaveReportAsync(companyId, SelectedYear);
                    break;
                case "Loan Report":
                    data = await _reportService.GenerateLoanReportAsync(companyId);
                    break;
                case "Variance Report" when SelectedPeriod is not null && ComparePeriod is not null:
                    data = await _reportService.GenerateVarianceReportAsync(SelectedPeriod.Id, ComparePeriod.Id);
                    break;
                default:
                    if (SelectedReportType.EndsWith(CustomRateReportSuffix)
                        && SelectedReportType.Length > CustomRateReportSuffix.Length
                        && !BaseReportTypes.Contains(SelectedReportType)
                        && SelectedPeriod is not null)
                    {
                        // Strips only the trailing suffix. Fixed types such as "SHIF Report" or a
                        // "Variance Report" without a compare period are kept out by the check on
                        // BaseReportTypes above.
                        // The length check keeps a bare " Report" from producing an empty rate
                        // name.
                        var rateName = SelectedReportType[..^CustomRateReportSuffix.Length];
                        // For a type "ABC Report" the slice drops the last 7 characters, the
                        // length of " Report", and passes "ABC" as the rate name.
                        data = await _reportService.GenerateCustomStatutoryRateReportAsync(SelectedPeriod.Id, rateName);
                    }
                    break;
            }

            if (data.Length > 0)
            {
                // The service's bytes are decoded as UTF-8 and shown as plain text; this same text
                // is what export writes and print lays out.
                ReportContent = System.Text.Encoding.UTF8.GetString(data);
                IsReportVisible = true;
            }
            else
            {
                MessageBox.Show(
                    "No data available for the selected report parameters.",
                    "No Data", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            // Any exception from the service calls is caught and shown here, and the finally block
            // still resets IsLoading.
            MessageBox.Show($"Error generating report: {ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ExportReport()
    {
        if (string.IsNullOrEmpty(ReportContent))
            return;

        // For bank files CSV is listed first in the filter, so it is the initially selected type.
        // Other reports list text first; the suggested name is the report type plus today's date
        // as yyyyMMdd.
        var isBankFile = SelectedReportType == "Bank Payment File";

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = isBankFile
                ? "CSV Files|*.csv|Text Files|*.txt|All Files|*.*"
                : "Text Files|*.txt|CSV Files|*.csv|All Files|*.*",
            FileName = $"{SelectedReportType}_{DateTime.Now:yyyyMMdd}"
        };
        if (dialog.ShowDialog() == true)
        {
            // For bank file with .csv extension, generate real comma-delimited output
            string contentToWrite;
            // A .csv bank file does not reuse the on-screen text; a separate comma-delimited
            // version for the same period is requested from the service. A .txt name, or no
            // selected period, writes the displayed text unchanged.
            if (isBankFile && SelectedPeriod is not null
                && dialog.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            {
                var csvBytes = await _reportService.GenerateBankFileCsvAsync(SelectedPeriod.Id);
                contentToWrite = System.Text.Encoding.UTF8.GetString(csvBytes);
            }
            else
            {
                contentToWrite = ReportContent;
            }

            // A write or audit failure is shown as an error, and no success message follows.
            try
            {
                await File.WriteAllTextAsync(dialog.FileName, contentToWrite);
                // A failed write throws before this call, so an audit entry is recorded only for a
                // file that was written; no entity id is passed.
                await _auditService.LogAsync(
                    _companyIdHolder.CurrentUserName,
                    AuditAction.Export,
                    "Report",
                    null,
                    $"Exported report '{SelectedReportType}' to {dialog.FileName}.");
                MessageBox.Show($"Report exported successfully.", "Success",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error exporting report: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    [RelayCommand]
    private void PrintReport()
    {
        if (string.IsNullOrEmpty(ReportContent))
            return;

        var dialog = new System.Windows.Controls.PrintDialog();
        if (dialog.ShowDialog() == true)
        {
            // Split content into pages by form-feed character
            var pageContents = ReportContent.Split('\u000C');
            // Form feeds are removed before measuring so the widest line across all pages is
            // found. For example, a longest line of 120 characters exceeds 90 and selects
            // landscape.
            var maxLineLength = ReportContent.Replace("\u000C", "").Split('\n').Max(l => l.TrimEnd().Length);

            double pageWidth;
            double pageHeight;
            if (maxLineLength > 90)
            {
                // Wide reports are printed in landscape
                pageWidth = dialog.PrintableAreaHeight;
                pageHeight = dialog.PrintableAreaWidth;
                if (dialog.PrintTicket != null)
                    dialog.PrintTicket.PageOrientation = System.Printing.PageOrientation.Landscape;
            }
            else
            {
                pageWidth = dialog.PrintableAreaWidth;
                pageHeight = dialog.PrintableAreaHeight;
            }

            // Fit the longest line into the usable width
            double margin = 40;
            double usableWidth = pageWidth - margin * 2;
            double charWidthRatio = 0.6;  // Approximate character width as a fraction of the font size
            // Example: a usable width of 720 and a 120-character longest line give 720 / (120 ×
            // 0.6) = 10. A 60-character line gives 20, clamped to 12, and a 300-character line
            // gives 4, raised to 5, at which size the widest lines may no longer fit.
            double fontSize = usableWidth / (maxLineLength * charWidthRatio);
            fontSize = Math.Min(fontSize, 12);
            fontSize = Math.Max(fontSize, 5);

            var document = new System.Windows.Documents.FlowDocument();
            document.FontFamily = new System.Windows.Media.FontFamily("Consolas");
            document.FontSize = fontSize;
            document.PagePadding = new Thickness(margin, 30, margin, 30);
            document.PageWidth = pageWidth;
            document.PageHeight = pageHeight;
            // A maximal column width keeps the FlowDocument in a single column across the page
            // instead of flowing text into several columns.
            document.ColumnWidth = double.MaxValue;

            for (var pageIndex = 0; pageIndex < pageContents.Length; pageIndex++)
            {
                var pageLines = pageContents[pageIndex].Split('\n');
                var isFirstLine = true;
                foreach (var line in pageLines)
                {
                    // Each source line becomes its own zero-margin paragraph with a line height of
                    // 1.2 times the font size, keeping monospaced columns aligned and vertical
                    // spacing even; trailing spaces are trimmed.
                    var paragraph = new System.Windows.Documents.Paragraph(
                        new System.Windows.Documents.Run(line.TrimEnd()))
                    {
                        Margin = new Thickness(0),
                        LineHeight = fontSize * 1.2
                    };

                    // Start each form-feed page (not the first page) on a new printed page
                    if (isFirstLine && pageIndex > 0)
                        paragraph.BreakPageBefore = true;
                    isFirstLine = false;

                    document.Blocks.Add(paragraph);
                }
            }

            var paginator = ((System.Windows.Documents.IDocumentPaginatorSource)document).DocumentPaginator;
            // The paginator's page size matches the document's width and height, so pages break
            // for the chosen orientation.
            paginator.PageSize = new System.Windows.Size(pageWidth, pageHeight);
            dialog.PrintDocument(paginator, $"Kenya Payroll - {SelectedReportType}");
        }
    }

    [RelayCommand]
    private async Task RunYearEnd()
    {
        // Only years after the current one are refused; the current year itself is allowed.
        if (SelectedYear > DateTime.Now.Year)
        {
            MessageBox.Show(
                $"Cannot run year-end processing for {SelectedYear}. The year has not yet ended.",
                "Invalid Year",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Clear tracker before year-end query
        _context.ChangeTracker.Clear();

        var companyId = _getCompanyId();

        // Check how many months for this year are already processed against the DB (not the
        // in-memory PayrollPeriods collection).
        var monthlyPeriods = await _context.PayrollPeriods
            .Where(p => p.CompanyId == companyId && p.Year == SelectedYear
                        && p.PayFrequency == PayFrequency.Monthly)
            .ToListAsync();
        // A month counts as processed when its status is Processed or any value after it in the
        // enum, and repeated periods for one month count once. For example, months 1, 2 and 3 give
        // a count of 3 and, under an English culture, the label "Jan, Feb, Mar".
        var processedMonths = monthlyPeriods
            .Where(p => p.Status >= PayrollStatus.Processed)
            .Select(p => p.Month)
            .Distinct()
            .OrderBy(m => m)
            .ToList();

        var processedLabel = processedMonths.Count > 0
            ? string.Join(", ", processedMonths.Select(m => System.Globalization.CultureInfo.CurrentCulture
                .DateTimeFormat.GetAbbreviatedMonthName(m)))
            : "None";

        // Fewer than 12 processed months only adds a warning to the confirmation text; the user
        // may still proceed.
        var warningText = processedMonths.Count < 12
            ? $"\n\n⚠ Warning: Only {processedMonths.Count}/12 monthly payroll periods are processed ({processedLabel})."
            : "\n\n✅ All 12 monthly payroll periods are processed.";

        var confirm = MessageBox.Show(
            $"Run Year-End Processing for {SelectedYear}?\n\nThis will:\n" +
            $"• Carry forward unused annual leave balances to {SelectedYear + 1}\n" +
            $"• Carry-forward is capped at the annual entitlement (21 days)\n" +
            $"• Carry-forward expires 18 months after year-end" +
            warningText +
            "\n\nProceed?",
            "Year-End Processing",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        // Nothing changes unless the user answers Yes, and IsLoading is set only after that.
        if (confirm != MessageBoxResult.Yes) return;

        IsLoading = true;
        try
        {
            await _payrollService.YearEndProcessingAsync(companyId, SelectedYear, _companyIdHolder.CurrentUserName);
            // This audit entry follows only a completed year-end run; if processing throws, the
            // error box is shown instead and nothing is audited.
            await _auditService.LogAsync(
                _companyIdHolder.CurrentUserName,
                AuditAction.Process,
                "YearEnd",
                null,
                $"Year-end processing completed for {SelectedYear}.");
            MessageBox.Show(
                $"Year-end processing for {SelectedYear} completed successfully.\n\n" +
                $"Leave balances have been carried forward to {SelectedYear + 1}.",
                "Year-End Complete",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private void CloseReport()
    {
        // Emptying ReportContent also makes export and print return early until another report is
        // generated.
        IsReportVisible = false;
        ReportContent = string.Empty;
    }

    /// <summary>
    /// Base report type names. Per-custom-rate entries are appended to ReportTypes
    /// dynamically in <see cref="Load"/> based on active CustomStatutoryRate records.
    /// </summary>
    private static readonly string[] BaseReportTypes =
    [
        "Payroll Summary",
        "Payroll Register",
        "Department Summary",
        "P9 Form (Tax Deduction Card)",
        "P10 (Monthly PAYE Return)",
        "SHIF Report",
        "NSSF Report",
        "Housing Levy Report",
        "Bank Payment File",
        "Payslip (Individual)",
        "Payslips (All Employees)",
        "Headcount Report",
        "Leave Report",
        "Loan Report",
        "Variance Report"
    ];

    /// <summary>Whether the current report type is "Variance Report" — used to show the compare-period picker.</summary>
    public bool IsVarianceReport => SelectedReportType == "Variance Report";
}
