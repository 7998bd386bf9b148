/*
 * Loads one company's dashboard figures through IDashboardService and exposes them as bindable
 * properties and LiveCharts series. The Load method, exposed by the toolkit as LoadCommand, sets
 * IsLoading and awaits data for the company id the delegate returns at that moment. It then copies
 * the counts and totals, refills DepartmentBreakdown, and builds a three-line payroll trend chart
 * with month labels plus one pie slice per department. Exceptions are swallowed and IsLoading is
 * cleared in finally, so a failed load leaves whatever values were already assigned.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using GalriNex.Application.Interfaces;
using SkiaSharp;

namespace GalriNex.UI.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    private readonly IDashboardService _dashboardService;
    /// <summary>
    /// Stored as a delegate and invoked on each load, so a company chosen after construction is
    /// picked up by the next Load call.
    /// </summary>
    private readonly Func<int> _getCompanyId;

    /// <summary>
    /// Each scalar field becomes a generated notifying property, set from the service result in
    /// Load.
    /// </summary>
    [ObservableProperty] private int _totalEmployees;
    [ObservableProperty] private int _activeEmployees;
    [ObservableProperty] private int _newHiresThisMonth;
    [ObservableProperty] private int _terminationsThisMonth;
    [ObservableProperty] private decimal _totalPayrollCost;
    [ObservableProperty] private decimal _totalNetPay;
    [ObservableProperty] private decimal _totalStatutoryDeductions;
    [ObservableProperty] private decimal _averageSalary;
    [ObservableProperty] private int _pendingLeaves;
    [ObservableProperty] private int _activeLoans;
    [ObservableProperty] private bool _isLoading;

    /// <summary>
    /// Chart arrays start empty and are always replaced as whole new arrays, never mutated in
    /// place, so the generated setter raises a change notification the chart can react to.
    /// </summary>
    [ObservableProperty]
    private ISeries[] _payrollTrendSeries = Array.Empty<ISeries>();

    [ObservableProperty]
    private ISeries[] _departmentSeries = Array.Empty<ISeries>();

    [ObservableProperty]
    private Axis[] _payrollTrendXAxes = Array.Empty<Axis>();

    [ObservableProperty]
    private Axis[] _payrollTrendYAxes = Array.Empty<Axis>();

    /// <summary>
    /// The same collection instance is kept for the view model's lifetime; Load clears and refills
    /// it, so bindings to it never need re-attaching.
    /// </summary>
    public ObservableCollection<DepartmentSummary> DepartmentBreakdown { get; } = new();

    public DashboardViewModel(IDashboardService dashboardService, Func<int> getCompanyId)
    {
        _dashboardService = dashboardService;
        _getCompanyId = getCompanyId;
    }

    [RelayCommand]
    private async Task Load()
    {
        IsLoading = true;
        // A failure partway through leaves earlier assignments in place, for example new totals
        // alongside the previous load's charts.
        try
        {
            var data = await _dashboardService.GetDashboardDataAsync(_getCompanyId());
            TotalEmployees = data.TotalEmployees;
            ActiveEmployees = data.ActiveEmployees;
            NewHiresThisMonth = data.NewHiresThisMonth;
            TerminationsThisMonth = data.TerminationsThisMonth;
            TotalPayrollCost = data.TotalPayrollCost;
            TotalNetPay = data.TotalNetPay;
            TotalStatutoryDeductions = data.TotalStatutoryDeductions;
            AverageSalary = data.AverageSalary;
            PendingLeaves = data.PendingLeaves;
            ActiveLoans = data.ActiveLoans;

            // Clear raises a reset and each Add raises its own notification, so the bound list
            // updates item by item.
            DepartmentBreakdown.Clear();
            foreach (var d in data.DepartmentBreakdown)
                DepartmentBreakdown.Add(d);

            // Build payroll trend series
            if (data.MonthlyTrends.Any())
            {
                // Both this and the axes below are built only when trend data exists; an empty
                // result clears them below, so no chart from a previous load stays.
                PayrollTrendSeries = new ISeries[]
                {
                    new LineSeries<decimal>
                    {
                        // Line and point outline share one colour, and a null Fill draws no shaded
                        // area under the line.
                        Name = "Gross Pay",
                        Values = data.MonthlyTrends.Select(t => t.GrossPay).ToArray(),
                        Stroke = new SolidColorPaint(new SKColor(33, 150, 243)) { StrokeThickness = 3 },
                        GeometryStroke = new SolidColorPaint(new SKColor(33, 150, 243)) { StrokeThickness = 3 },
                        GeometrySize = 8,
                        Fill = null
                    },
                    new LineSeries<decimal>
                    {
                        Name = "Net Pay",
                        Values = data.MonthlyTrends.Select(t => t.NetPay).ToArray(),
                        Stroke = new SolidColorPaint(new SKColor(76, 175, 80)) { StrokeThickness = 3 },
                        GeometryStroke = new SolidColorPaint(new SKColor(76, 175, 80)) { StrokeThickness = 3 },
                        GeometrySize = 8,
                        Fill = null
                    },
                    new LineSeries<decimal>
                    {
                        Name = "Deductions",
                        Values = data.MonthlyTrends.Select(t => t.Deductions).ToArray(),
                        Stroke = new SolidColorPaint(new SKColor(244, 67, 54)) { StrokeThickness = 3 },
                        GeometryStroke = new SolidColorPaint(new SKColor(244, 67, 54)) { StrokeThickness = 3 },
                        GeometrySize = 8,
                        Fill = null
                    }
                };

                PayrollTrendXAxes = new Axis[]
                {
                    new Axis
                    {
                        // Labels are taken in the same order as the series values, so the i-th
                        // month lines up with the i-th point of every line.
                        Labels = data.MonthlyTrends.Select(t => t.Month).ToArray(),
                        LabelsRotation = 15
                    }
                };

                PayrollTrendYAxes = new Axis[]
                {
                    new Axis
                    {
                        // Formats each tick with no decimals and group separators, e.g. 1234567.8
                        // becomes "KES 1,234,568" under a culture using commas.
                        Labeler = val => $"KES {val:N0}"
                    }
                };
            }
            else
            {
                PayrollTrendSeries = Array.Empty<ISeries>();
                PayrollTrendXAxes = Array.Empty<Axis>();
                PayrollTrendYAxes = Array.Empty<Axis>();
            }

            // Department pie chart
            if (data.DepartmentBreakdown.Any())
            {
                // Each department is its own single-value series, so slice sizes follow cost
                // share: costs 300 and 100 give slices of 75% and 25%.
                DepartmentSeries = data.DepartmentBreakdown
                    .Select(d => (ISeries)new PieSeries<decimal>
                    {
                        // The slice is sized by TotalCost, but its data label shows the
                        // department's employee count.
                        Name = d.DepartmentName,
                        Values = new[] { d.TotalCost },
                        DataLabelsPaint = new SolidColorPaint(SKColors.White),
                        DataLabelsFormatter = point => $"{d.DepartmentName}: {d.EmployeeCount}"
                    })
                    .ToArray();
            }
            else
                DepartmentSeries = Array.Empty<ISeries>();
        }
        catch (Exception)
        {
            // Dashboard is non-critical — fail silently
        }
        finally
        {
            // Runs on success and after a swallowed exception alike, so the loading indicator
            // never stays on.
            IsLoading = false;
        }
    }
}
