/*
 * Checks entered credentials through the auth service and tracks busy and error state for the
 * login form. On success it stores the user, writes a login audit entry and raises LoginSucceeded.
 * Failures are reported through ErrorMessage and HasError instead of being rethrown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;

namespace GalriNex.UI.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    private readonly IAuthService _authService;
    private readonly IAuditService _auditService;

    [ObservableProperty] private string _username = string.Empty;
    [ObservableProperty] private string _password = string.Empty;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private bool _isLoggingIn;
    [ObservableProperty] private bool _hasError;

    public AppUser? AuthenticatedUser { get; private set; }

    /// <summary>
    /// Raised only after AuthenticatedUser is set and the audit entry is written, so handlers can
    /// read the user.
    /// </summary>
    public event Action? LoginSucceeded;

    public LoginViewModel(IAuthService authService, IAuditService auditService)
    {
        _authService = authService;
        _auditService = auditService;
    }

    [RelayCommand]
    private async Task Login()
    {
        // Error state is cleared first so a message from an earlier attempt does not linger during
        // a new one.
        HasError = false;
        ErrorMessage = string.Empty;

        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "Please enter username and password.";
            HasError = true;
            return;
        }

        IsLoggingIn = true;

        try
        {
            var user = await _authService.AuthenticateAsync(Username, Password);

            // A null result means the credentials were rejected, and AuthenticatedUser keeps
            // whatever value it had before.
            if (user is null)
            {
                ErrorMessage = "Invalid username or password.";
                HasError = true;
                return;
            }

            AuthenticatedUser = user;
            await _auditService.LogAsync(user.Username, AuditAction.Login, "AppUser", user.Id,
                $"User '{user.Username}' logged in.");
            LoginSucceeded?.Invoke();
        }
        catch (InvalidOperationException ex)
        {
            // Messages from InvalidOperationException are shown to the user as they are, while any
            // other exception gets a generic message.
            ErrorMessage = ex.Message;
            HasError = true;
        }
        catch (Exception)
        {
            ErrorMessage = "An error occurred. Please try again.";
            HasError = true;
        }
        finally
        {
            // Runs on every path, including the early return for a rejected user, so the busy flag
            // is always reset.
            IsLoggingIn = false;
        }
    }
}
