/*
 * Help content control code-behind that only loads its XAML.
 */
using System.Windows.Controls;

namespace GalriNex.UI.Views;

public partial class HelpDialog : UserControl
{
    public HelpDialog()
    {
        InitializeComponent();
    }
}
