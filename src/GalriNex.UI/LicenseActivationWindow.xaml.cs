using System.Windows;
using GalriNex.Application.Interfaces;
using GalriNex.UI.ViewModels;

namespace GalriNex.UI;

/// <summary>
/// Blocking dialog shown on startup when there is no valid license or a trial is running.
/// The window wires the ViewModel's ActivationSucceeded / ContinueTrial
/// events back to DialogResult = true so App.xaml.cs can proceed.
/// </summary>
public partial class LicenseActivationWindow : Window
{
    public bool IsLicenseValid { get; private set; }

    public LicenseActivationWindow()
    {
        InitializeComponent();
    }

    /// <summary>Called by the VM event subscriber after successful activation.</summary>
    public void OnActivationSucceeded()
    {
        // Set before DialogResult because setting DialogResult closes the dialog and App reads
        // this flag afterwards.
        IsLicenseValid = true;
        DialogResult = true;
        Close();
    }

    /// <summary>Called when user continues a trial from within the activation dialog.</summary>
    public void OnContinueTrial()
    {
        // A trial counts as valid here; App still re-validates after the dialog.
        IsLicenseValid = true;
        DialogResult = true;
        Close();
    }
}
