/*
 * Backs a WPF user-administration screen: it lists users, creates them, and locks, unlocks,
 * deactivates, resets passwords and changes roles through the auth service, edits role
 * permissions, and queries audit trail entries by date range. Each action is a relay command that
 * works on SelectedUser or on bound form fields, then calls a service. Boolean flags such as
 * IsCreating or IsEditingPermissions open and close each panel. After a successful user change,
 * the command calls Load, which clears and refills Users from the service. Errors and
 * confirmations are shown in message boxes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;

namespace GalriNex.UI.ViewModels;

public partial class UserManagementViewModel : ObservableObject
{
    private readonly IAuthService _authService;
    private readonly IAuditService _auditService;
    private readonly IRolePermissionService _rolePermissionService;
    private readonly Func<int> _getCompanyId;

    /// <summary>
    /// IsLoading is shared by Load, ShowEditPermissions and LoadAuditTrail; each sets it true and
    /// clears it in a finally block.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    // ── Create User ──
    [ObservableProperty]
    private bool _isCreating;

    [ObservableProperty]
    private string _newUsername = string.Empty;

    [ObservableProperty]
    private string _newFullName = string.Empty;

    [ObservableProperty]
    private string _newEmail = string.Empty;

    [ObservableProperty]
    private string _newPassword = string.Empty;

    [ObservableProperty]
    private UserRole _newRole = UserRole.Cashier;

    /// <summary>
    /// Enum.GetValues builds a new array of every UserRole value on each read, for binding the role
    /// pickers.
    /// </summary>
    public Array UserRoles => Enum.GetValues(typeof(UserRole));

    /// <summary>
    /// Users is replaced wholesale by Load rather than patched, so after any change the list
    /// matches what the service returns.
    /// </summary>
    public ObservableCollection<AppUser> Users { get; } = new();

    // ── User Actions ──
    [ObservableProperty]
    private AppUser? _selectedUser;

    [ObservableProperty]
    private bool _isChangingPassword;

    [ObservableProperty]
    private string _resetPassword = string.Empty;

    [ObservableProperty]
    private bool _isChangingRole;

    [ObservableProperty]
    private UserRole _selectedRole;

    // ── Role Permissions ──
    public ObservableCollection<RolePermissionItem> PermissionItems { get; } = new();

    [ObservableProperty]
    private bool _isEditingPermissions;

    // ── Audit Trail ──
    [ObservableProperty]
    private bool _isViewingAudit;

    /// <summary>
    /// The audit range defaults to the 30 days ending today, computed once when the view model is
    /// constructed.
    /// </summary>
    [ObservableProperty]
    private DateTime _auditFromDate = DateTime.Today.AddDays(-30);

    [ObservableProperty]
    private DateTime _auditToDate = DateTime.Today;

    public ObservableCollection<AuditTrail> AuditTrails { get; } = new();

    public UserManagementViewModel(
        IAuthService authService,
        IAuditService auditService,
        IRolePermissionService rolePermissionService,
        Func<int> getCompanyId)
    {
        _authService = authService;
        _auditService = auditService;
        _rolePermissionService = rolePermissionService;
        _getCompanyId = getCompanyId;
    }

    // ── Load Users ──

    [RelayCommand]
    private async Task Load()
    {
        IsLoading = true;
        try
        {
            // The service call completes before Users is cleared, so if it throws, the previous
            // list stays on screen.
            var users = await _authService.GetAllUsersAsync();
            Users.Clear();
            foreach (var u in users)
                Users.Add(u);
        }
        finally
        {
            IsLoading = false;
        }
    }

    // ── Create User ──

    [RelayCommand]
    private void ShowCreateUser()
    {
        // The chained assignment sets all four form fields to empty and clears any entries left
        // from a previous or cancelled create.
        NewUsername = NewFullName = NewEmail = NewPassword = string.Empty;
        NewRole = UserRole.Cashier;
        IsCreating = true;
    }

    [RelayCommand]
    private void CancelCreate() => IsCreating = false;

    [RelayCommand]
    private async Task CreateUser()
    {
        // Email is optional; username, full name and password must each contain a non-whitespace
        // character. The values are passed on as typed, without trimming.
        if (string.IsNullOrWhiteSpace(NewUsername) || string.IsNullOrWhiteSpace(NewPassword)
            || string.IsNullOrWhiteSpace(NewFullName))
        {
            System.Windows.MessageBox.Show("Username, full name, and password are required.",
                "Validation", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        try
        {
            var user = new AppUser
            {
                Username = NewUsername,
                FullName = NewFullName,
                Email = NewEmail,
                Role = NewRole,
                IsActive = true
            };

            await _authService.CreateUserAsync(user, NewPassword);
            // The form closes only after the service accepts the user, so a rejected create keeps
            // the entries for correction. If the Load that follows throws, the same catch reports
            // it even though the user already exists.
            IsCreating = false;
            await Load();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    // ── User Actions ──

    [RelayCommand]
    private async Task LockUser()
    {
        // Lock and unlock have no try/catch, so a failure from the service or from Load leaves
        // this method through the command.
        if (SelectedUser == null) return;
        await _authService.LockUserAsync(SelectedUser.Id);
        await Load();
    }

    [RelayCommand]
    private async Task UnlockUser()
    {
        if (SelectedUser == null) return;
        await _authService.UnlockUserAsync(SelectedUser.Id);
        await Load();
    }

    [RelayCommand]
    private async Task DeactivateUser()
    {
        if (SelectedUser == null) return;

        var result = System.Windows.MessageBox.Show(
            $"Are you sure you want to deactivate user '{SelectedUser.Username}'?\n\n" +
            "This will prevent them from logging in.",
            "Confirm Deactivation",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        // Any answer other than Yes leaves the user untouched.
        if (result != System.Windows.MessageBoxResult.Yes) return;

        try
        {
            await _authService.DeactivateUserAsync(SelectedUser.Id);
            await Load();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void ShowResetPassword()
    {
        if (SelectedUser == null) return;
        ResetPassword = string.Empty;
        IsChangingPassword = true;
    }

    [RelayCommand]
    private void CancelResetPassword() => IsChangingPassword = false;

    [RelayCommand]
    private async Task ConfirmResetPassword()
    {
        // A missing selection also produces this password prompt, because both cases share one
        // check.
        if (SelectedUser == null || string.IsNullOrWhiteSpace(ResetPassword))
        {
            System.Windows.MessageBox.Show("Please enter a new password.",
                "Validation", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Success here doesn't reload Users, unlike the other user actions.
            await _authService.ResetPasswordAsync(SelectedUser.Id, ResetPassword);
            IsChangingPassword = false;
            System.Windows.MessageBox.Show("Password reset successfully.", "Success",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void ShowChangeRole()
    {
        if (SelectedUser == null) return;
        // The picker starts at the user's current role, so confirming without a change writes the
        // same role back.
        SelectedRole = SelectedUser.Role;
        IsChangingRole = true;
    }

    [RelayCommand]
    private void CancelChangeRole() => IsChangingRole = false;

    [RelayCommand]
    private async Task ConfirmChangeRole()
    {
        if (SelectedUser == null) return;

        try
        {
            // The role is written onto the selected object before the update call. If the call
            // fails, that object in Users keeps the new role until the next Load.
            SelectedUser.Role = SelectedRole;
            await _authService.UpdateUserAsync(SelectedUser);
            IsChangingRole = false;
            System.Windows.MessageBox.Show($"Role changed to '{SelectedRole}' successfully.", "Success",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            await Load();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    // ── Role Permissions ──

    [RelayCommand]
    private async Task ShowEditPermissions()
    {
        IsLoading = true;
        try
        {
            // Each permission is copied into a RolePermissionItem, so checkbox edits change only
            // these copies until SavePermissions runs.
            var permissions = await _rolePermissionService.GetAllPermissionsAsync();
            PermissionItems.Clear();
            foreach (var p in permissions)
            {
                PermissionItems.Add(new RolePermissionItem
                {
                    Id = p.Id,
                    Role = p.Role,
                    Feature = p.Feature,
                    IsAllowed = p.IsAllowed
                });
            }
            // The panel opens only after the copies are built; if the service throws, the
            // exception leaves the command and the panel stays closed.
            IsEditingPermissions = true;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void CancelEditPermissions() => IsEditingPermissions = false;

    [RelayCommand]
    private async Task SavePermissions()
    {
        try
        {
            // Select is lazy, so the items are projected when the service enumerates the sequence.
            // Every row is sent, whether or not it changed.
            var permissions = PermissionItems.Select(pi => new RolePermission
            {
                Id = pi.Id,
                Role = pi.Role,
                Feature = pi.Feature,
                IsAllowed = pi.IsAllowed
            });

            await _rolePermissionService.SavePermissionsAsync(permissions);
            // The editor closes only on success; after a failure, the edited copies stay open for
            // another attempt.
            IsEditingPermissions = false;
            System.Windows.MessageBox.Show("Role permissions saved successfully.\n\nNote: Users must log out and back in for changes to take effect.", "Success",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    // ── Audit Trail ──

    [RelayCommand]
    private void ShowAuditTrail() => IsViewingAudit = true;

    [RelayCommand]
    private void CloseAuditTrail() => IsViewingAudit = false;

    [RelayCommand]
    private async Task LoadAuditTrail()
    {
        IsLoading = true;
        try
        {
            var trails = await _auditService.GetAuditTrailAsync(
                from: AuditFromDate,
                to: AuditToDate.AddDays(1));

            // Results replace the previous query's rows rather than adding to them.
            AuditTrails.Clear();
            foreach (var a in trails)
                AuditTrails.Add(a);
        }
        finally
        {
            IsLoading = false;
        }
    }
}
