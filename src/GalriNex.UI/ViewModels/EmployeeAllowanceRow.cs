/*
 * Holds one employee allowance as bindable state. Each private field marked ObservableProperty
 * becomes a generated public property that raises change notifications. The entity constructor
 * copies an EmployeeAllowance's values into those properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;

namespace GalriNex.UI.ViewModels;

/// <summary>Observable row in the employee compensation config panel.</summary>
public partial class EmployeeAllowanceRow : ObservableObject
{
    [ObservableProperty] private int _id;
    [ObservableProperty] private AllowanceType _allowanceType;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private decimal _amount;
    /// <summary>
    /// A row made with the parameterless constructor starts taxable and recurring; the entity
    /// constructor overwrites both flags with the entity's values.
    /// </summary>
    [ObservableProperty] private bool _isTaxable = true;
    [ObservableProperty] private bool _isRecurring = true;
    [ObservableProperty] private bool _isAutoCalculated;
    [ObservableProperty] private decimal _calculationPercentage;

    public EmployeeAllowanceRow() { }
    public EmployeeAllowanceRow(EmployeeAllowance a)
    {
        Id = a.Id;
        AllowanceType = a.AllowanceType;
        Name = a.Name;
        Amount = a.Amount;
        IsTaxable = a.IsTaxable;
        IsRecurring = a.IsRecurring;
        IsAutoCalculated = a.IsAutoCalculated;
        CalculationPercentage = a.CalculationPercentage;
    }
}
