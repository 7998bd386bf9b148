/*
 * Adds read-only columns to the entries grid, one for each distinct deduction item name in the
 * loaded payroll entries, and drops them when the entries collection is reset. The handlers follow
 * whichever view model is the DataContext, so changes to its PayrollEntries drive the rebuild,
 * which is queued at Background priority so it runs after pending adds. Choosing a period loads
 * that period's entries through the view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalriNex.Domain.Entities;
using GalriNex.UI.Converters;
using GalriNex.UI.ViewModels;

namespace GalriNex.UI.Views;

public partial class PayrollView : UserControl
{
    /// <summary>
    /// Only the columns created here are tracked, so clearing them leaves the columns declared in
    /// XAML in place.
    /// </summary>
    private readonly List<DataGridColumn> _customDeductionColumns = new();
    /// <summary>
    /// One converter serves every generated column; the header passed as ConverterParameter tells
    /// it which deduction to show.
    /// </summary>
    private static readonly CustomDeductionAmountConverter _customDeductionConverter = new();

    public PayrollView()
    {
        InitializeComponent();
        
        this.DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is PayrollViewModel oldVm)
        {
            // Unhooking stops a replaced view model's collection from still rebuilding this grid.
            oldVm.PayrollEntries.CollectionChanged -= OnPayrollEntriesChanged;
        }

        if (e.NewValue is PayrollViewModel newVm)
        {
            newVm.PayrollEntries.CollectionChanged += OnPayrollEntriesChanged;
        }
    }

    private void OnPayrollEntriesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
        {
            foreach (var col in _customDeductionColumns)
            {
                EntriesDataGrid.Columns.Remove(col);
            }
            _customDeductionColumns.Clear();
        }
        else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
        {
            // Several adds can each queue a rebuild while this list is still empty, but
            // RefreshCustomColumns removes existing columns first, so repeated runs don't
            // duplicate them.
            if (_customDeductionColumns.Count == 0)
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(RefreshCustomColumns));
            }
        }
    }

    private void RefreshCustomColumns()
    {
        
        foreach (var col in _customDeductionColumns)
        {
            EntriesDataGrid.Columns.Remove(col);
        }
        _customDeductionColumns.Clear();

        if (DataContext is not PayrollViewModel vm) return;

        
        // Entries with null Details are skipped, and item names under Deduction or OtherDeduction
        // are de-duplicated and sorted, giving one column each.
        var headers = vm.PayrollEntries
                        .Where(entry => entry.Details != null)
                        .SelectMany(entry => entry.Details!)
                        .Where(d => d.Category == "Deduction" || d.Category == "OtherDeduction")
                        .Select(d => d.ItemName)
                        .Distinct()
                        .OrderBy(n => n)
                        .ToList();

        if (headers.Count == 0) return;

        
        // Columns go before the last grid column, so with 6 columns they start at index 5; an
        // empty grid falls back to index 0.
        int insertIndex = EntriesDataGrid.Columns.Count - 1;
        if (insertIndex < 0) insertIndex = EntriesDataGrid.Columns.Count;

        foreach (string header in headers)
        {
            var column = new DataGridTemplateColumn
            {
                Header = header,
                Width = new DataGridLength(100),
                IsReadOnly = true
            };

            
            var factory = new FrameworkElementFactory(typeof(TextBlock));
            
            // With no Path, the binding's source is the row's entry itself.
            factory.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding
            {
                Converter = _customDeductionConverter,
                ConverterParameter = header
            });
            factory.SetValue(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Right);

            column.CellTemplate = new DataTemplate { VisualTree = factory };

            EntriesDataGrid.Columns.Insert(insertIndex, column);
            _customDeductionColumns.Add(column);
            insertIndex++;
        }
    }

    private void PayrollPeriodSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is PayrollViewModel vm && vm.SelectedPeriod != null)
        {
            vm.ViewPeriodEntriesCommand.Execute(null);
        }
    }
}
