/*
 * Login form code-behind: focuses the username box once loaded and copies the PasswordBox text
 * into LoginViewModel.Password on every change, since PasswordBox.Password cannot be data-bound.
 */
using System.Windows;
using GalriNex.UI.ViewModels;

namespace GalriNex.UI;

/// <summary>
/// Login form window. Displays at startup before MainWindow.
/// </summary>
public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            UsernameBox.Focus();
            System.Windows.Input.Keyboard.Focus(UsernameBox);
        };
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm)
            vm.Password = PasswordBox.Password;
    }
}
