/*
 * Employee list view code-behind that only loads its XAML.
 */
namespace GalriNex.UI.Views;

public partial class EmployeeListView
{
    public EmployeeListView()
    {
        InitializeComponent();
    }
}
