/*
 * Code-behind for the setup view, which only loads its XAML content.
 */
using System.Windows;
using System.Windows.Controls;

namespace GalriNex.UI.Views;

public partial class SetupView : UserControl
{
    public SetupView()
    {
        InitializeComponent();
    }
}
