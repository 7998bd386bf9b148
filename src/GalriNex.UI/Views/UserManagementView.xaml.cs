/*
 * Code-behind for the user management view, which only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace GalriNex.UI.Views;

public partial class UserManagementView : UserControl
{
    public UserManagementView()
    {
        InitializeComponent();
    }
}
