/*
 * Backs a license activation screen. On construction it reads the machine fingerprint, hardware
 * breakdown and current license status from the license service, and offers a trial only when that
 * status is both a trial and valid. Activate checks the entered key, passes the trimmed key to the
 * service and reports the outcome through StatusMessage and HasError. Success raises
 * ActivationSucceeded and ContinueWithTrial raises ContinueTrial, so whoever subscribes to these
 * events handles what comes next.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using System.Windows;

namespace GalriNex.UI.ViewModels;

public partial class LicenseActivationViewModel : ObservableObject
{
    private readonly ILicenseService _licenseService;

    [ObservableProperty]
    private string _licenseKey = string.Empty;

    [ObservableProperty]
    private string _machineFingerprint = string.Empty;

    [ObservableProperty]
    private string _hardwareBreakdown = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private bool _isActivated;

    [ObservableProperty]
    private bool _isTrialAvailable;

    [ObservableProperty]
    private int _trialDaysRemaining;

    [ObservableProperty]
    private bool _isActivating;

    public event Action? ActivationSucceeded;
    public event Action? ContinueTrial;

    public LicenseActivationViewModel(ILicenseService licenseService)
    {
        _licenseService = licenseService;
        MachineFingerprint = _licenseService.GetMachineFingerprint();
        HardwareBreakdown = _licenseService.GetHardwareBreakdown();

        var status = _licenseService.GetCurrentLicenseStatus();
        // An expired or otherwise invalid trial leaves IsTrialAvailable false and
        // TrialDaysRemaining at 0.
        if (status.IsTrial && status.IsValid)
        {
            IsTrialAvailable = true;
            TrialDaysRemaining = status.TrialDaysRemaining;
        }
    }

    [RelayCommand]
    private void Activate()
    {
        // Clears the previous outcome first, so a retry never shows a stale message.
        HasError = false;
        StatusMessage = string.Empty;

        if (string.IsNullOrWhiteSpace(LicenseKey))
        {
            StatusMessage = "Please enter a license key.";
            HasError = true;
            return;
        }

        IsActivating = true;

        try
        {
            // A key typed as " ABC " is sent as "ABC". LicenseKey itself keeps the spaces.
            if (_licenseService.ActivateLicense(LicenseKey.Trim()))
            {
                IsActivated = true;
                StatusMessage = "License activated successfully!";
                HasError = false;
                ActivationSucceeded?.Invoke();
            }
            else
            {
                StatusMessage = "Invalid license key, or the key is not valid for this machine.";
                HasError = true;
            }
        }
        catch (Exception)
        {
            StatusMessage = "An error occurred during activation. Please try again.";
            HasError = true;
        }
        finally
        {
            // Running in finally means IsActivating returns to false even when activation throws.
            IsActivating = false;
        }
    }

    [RelayCommand]
    private void ContinueWithTrial()
    {
        ContinueTrial?.Invoke();
    }

    [RelayCommand]
    private void CopyFingerprint()
    {
        try
        {
            // Produces text in the form "fingerprint (breakdown)". Clipboard access can throw, so
            // a failure is reported in StatusMessage rather than propagated.
            Clipboard.SetText(MachineFingerprint + " (" + HardwareBreakdown + ")");
            StatusMessage = "Machine ID copied to clipboard.";
            HasError = false;
        }
        catch
        {
            StatusMessage = "Failed to copy to clipboard.";
            HasError = true;
        }
    }
}
