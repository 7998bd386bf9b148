using System.Globalization;
using System.Windows.Data;
using GalriNex.Domain.Entities;

namespace GalriNex.UI.Converters;

/// <summary>
/// Takes a payroll row's PayrollEntry and gives the total of its Deduction/OtherDeduction details
/// named by the parameter, so one deduction column can be added per item name.
/// </summary>
public class CustomDeductionAmountConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var sum = value is PayrollEntry { Details: not null } entry && parameter is string itemName
            ? entry.Details.Where(d => (d.Category == "Deduction" || d.Category == "OtherDeduction") && d.ItemName == itemName).Sum(d => d.Amount)
            : 0m;
        // A text cell gets the amount formatted, since the binding does not convert the result.
        return targetType == typeof(string) ? sum.ToString("N2", culture) : sum;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
