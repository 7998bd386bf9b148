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
        var sum = value is PayrollEntry entry && parameter is string itemName
            ? entry.Details.Where(d => (d.Category == "Deduction" || d.Category == "OtherDeduction") && d.ItemName == itemName).Sum(d => d.Amount)
            : 0m;
        // The one caller binds a TextBlock's text, so the amount is given formatted.
        return sum.ToString("N2", culture);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
