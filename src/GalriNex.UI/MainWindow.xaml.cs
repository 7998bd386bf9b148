/*
 * Main shell window; binds F1 to open HelpDialog in the DialogHost named "RootDialog", using a
 * minimal command that is always enabled.
 */
using System.Windows;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using GalriNex.UI.ViewModels;
using GalriNex.UI.Views;

namespace GalriNex.UI;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        InputBindings.Add(new KeyBinding(new SimpleCommand(OpenHelp), Key.F1, ModifierKeys.None));
    }

    /// <summary>
    /// Awaits until the dialog closes; DialogHost.Show needs a loaded host with that identifier.
    /// </summary>
    private async void OpenHelp(object? parameter)
    {
        await DialogHost.Show(new HelpDialog(), "RootDialog");
    }

    private class SimpleCommand : ICommand
    {
        private readonly Action<object?> _execute;
        public SimpleCommand(Action<object?> execute) => _execute = execute;
        /// <summary>
        /// Never raised, since CanExecute always returns true.
        /// </summary>
        public event EventHandler? CanExecuteChanged;
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => _execute(parameter);
    }
}
