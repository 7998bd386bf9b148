/*
 * Holds one employee deduction as bindable state, with generated notifying properties that start
 * from the field defaults or are copied field by field from an EmployeeDeduction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;

namespace GalriNex.UI.ViewModels;

public partial class EmployeeDeductionRow : ObservableObject
{
    [ObservableProperty] private int _id;
    [ObservableProperty] private DeductionType _deductionType;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private decimal _amount;
    [ObservableProperty] private bool _isPercentage;
    /// <summary>
    /// New rows default to recurring; copying from an entity replaces that default.
    /// </summary>
    [ObservableProperty] private bool _isRecurring = true;

    public EmployeeDeductionRow() { }
    public EmployeeDeductionRow(EmployeeDeduction d)
    {
        Id = d.Id;
        DeductionType = d.DeductionType;
        Name = d.Name;
        Amount = d.Amount;
        IsPercentage = d.IsPercentage;
        IsRecurring = d.IsRecurring;
    }
}
