/*
 * Dashboard view code-behind that only loads its XAML.
 */
namespace GalriNex.UI.Views;

public partial class DashboardView
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
