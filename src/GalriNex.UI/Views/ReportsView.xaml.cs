/*
 * Code-behind for the reports view, which only loads its XAML content.
 */
using System.Windows.Controls;

namespace GalriNex.UI.Views;

public partial class ReportsView : UserControl
{
    public ReportsView()
    {
        InitializeComponent();
    }
}
