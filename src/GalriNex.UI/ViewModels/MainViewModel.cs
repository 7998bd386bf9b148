/*
 * Shell view model for a WPF payroll app. It holds one instance of each section view model and
 * switches `CurrentView` between them, setting a title and running that section's `LoadCommand` on
 * every switch. `InitializeAsync` must run after construction. It reads a company row and stores
 * its id in the shared `CompanyIdHolder`. It copies user and license details from that holder into
 * bindable properties and computes the permission flags. It then opens Setup when no company
 * exists, or Dashboard otherwise. The permission flags drive `CanExecute` on the guarded commands,
 * and restore and logout both end by shutting the application down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Enums;
using GalriNex.Infrastructure.Data;
using GalriNex.UI.Views;

namespace GalriNex.UI.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly PayrollDbContext _context;
        /// <summary>
        /// Shared holder. `InitializeAsync` writes `CompanyId` into it, and the methods here read
        /// `CurrentUser`, `CurrentUserName` and `CurrentLicense` from it.
        /// </summary>
        private readonly CompanyIdHolder _companyIdHolder;
        private readonly IAuditService _auditService;
        private readonly IBackupService _backupService;
        private readonly IRolePermissionService _rolePermissionService;

        /// <summary>
        /// Section view models are injected once and reused, so each section keeps its state
        /// between visits while its `LoadCommand` still reruns on every visit.
        /// </summary>
        public DashboardViewModel DashboardVm { get; }
        public EmployeeListViewModel EmployeeListVm { get; }
        public PayrollViewModel PayrollVm { get; }
        public ReportsViewModel ReportsVm { get; }
        public LeaveViewModel LeaveVm { get; }
        public LoanViewModel LoanVm { get; }
        public SetupViewModel SetupVm { get; }
        public UserManagementViewModel UserManagementVm { get; }

        /// <summary>
        /// The active section's view model. Each navigation method replaces it, together with
        /// `CurrentViewTitle`.
        /// </summary>
        [ObservableProperty]
        private object? _currentView;

        [ObservableProperty]
        private string _currentViewTitle = "Dashboard";

        [ObservableProperty]
        private string _userName = "Administrator";

        [ObservableProperty]
        private string _userRole = string.Empty;

        /// <summary>
        /// This placeholder stays on screen if `InitializeAsync` finds no company row.
        /// </summary>
        [ObservableProperty]
        private string _companyName = "Loading...";

        [ObservableProperty]
        private int _currentCompanyId;

        /// <summary>
        /// Flipped by `ToggleNavigation`. It starts open.
        /// </summary>
        [ObservableProperty]
        private bool _isNavigationOpen = true;

        [ObservableProperty]
        private bool _isTrial;

        [ObservableProperty]
        private bool _isLicensed;

        [ObservableProperty]
        private string _licenseStatusText = string.Empty;

        [ObservableProperty]
        private string _licensedToText = string.Empty;

        // Sidebar visibility based on permissions
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(NavigateToPayrollCommand))]
        private bool _canAccessPayroll;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(NavigateToLeaveCommand))]
        private bool _canAccessLeave;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(NavigateToLoansCommand))]
        private bool _canAccessLoans;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(NavigateToSetupCommand))]
        private bool _canAccessSetup;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(NavigateToUserManagementCommand))]
        private bool _canAccessUserManagement;

        /// <summary>
        /// A single flag guards both backup and restore, so changing it refreshes `CanExecute` for
        /// both commands at once.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(BackupDatabaseCommand))]
        [NotifyCanExecuteChangedFor(nameof(RestoreDatabaseCommand))]
        private bool _canAccessBackupRestore;

        public MainViewModel(
            IServiceProvider serviceProvider,
            PayrollDbContext context,
            CompanyIdHolder companyIdHolder,
            IAuditService auditService,
            IBackupService backupService,
            IRolePermissionService rolePermissionService,
            DashboardViewModel dashboardVm,
            EmployeeListViewModel employeeListVm,
            PayrollViewModel payrollVm,
            ReportsViewModel reportsVm,
            LeaveViewModel leaveVm,
            LoanViewModel loanVm,
            SetupViewModel setupVm,
            UserManagementViewModel userManagementVm)
        {
            _serviceProvider = serviceProvider;
            _context = context;
            _companyIdHolder = companyIdHolder;
            _auditService = auditService;
            _backupService = backupService;
            _rolePermissionService = rolePermissionService;

            DashboardVm = dashboardVm;
            EmployeeListVm = employeeListVm;
            PayrollVm = payrollVm;
            ReportsVm = reportsVm;
            LeaveVm = leaveVm;
            LoanVm = loanVm;
            SetupVm = setupVm;
            UserManagementVm = userManagementVm;
        }

        public async Task InitializeAsync()
        {
            // Load company info
            var company = await _context.Companies.FirstOrDefaultAsync();
            // With no company row, `CurrentCompanyId` stays 0 and the holder's `CompanyId` is left
            // as it was.
            if (company != null)
            {
                CurrentCompanyId = company.Id;
                CompanyName = company.Name;
                _companyIdHolder.CompanyId = company.Id;
            }

            // Load current user info
            if (_companyIdHolder.CurrentUser != null)
            {
                // Without a current user, `UserName` keeps "Administrator", `UserRole` stays empty
                // and no permission flag is set. Every guarded command therefore stays disabled.
                UserName = _companyIdHolder.CurrentUser.FullName;
                UserRole = _companyIdHolder.CurrentUser.Role.ToString();

                // Apply role-based permissions
                await ApplyRolePermissionsAsync(_companyIdHolder.CurrentUser.Role);
            }

            // Load license status
            if (_companyIdHolder.CurrentLicense != null)
            {
                IsTrial = _companyIdHolder.CurrentLicense.IsTrial;
                // `IsLicensed` needs a valid license that is not a trial. An invalid non-trial
                // license leaves both `IsTrial` and `IsLicensed` false.
                IsLicensed = _companyIdHolder.CurrentLicense.IsValid && !_companyIdHolder.CurrentLicense.IsTrial;

                // For a trial with `TrialDaysRemaining` 1 the text is "TRIAL — 1 day remaining",
                // and with 5 it is "TRIAL — 5 days remaining". A non-trial license shows its own
                // `Message`, whether it is valid or not.
                LicenseStatusText = _companyIdHolder.CurrentLicense.IsTrial
                    ? $"TRIAL — {_companyIdHolder.CurrentLicense.TrialDaysRemaining} day{(_companyIdHolder.CurrentLicense.TrialDaysRemaining == 1 ? "" : "s")} remaining"
                    : _companyIdHolder.CurrentLicense.Message;

                // Only a valid, non-trial license gets a "Licensed to" line. Trials and invalid
                // licenses get an empty string.
                LicensedToText = _companyIdHolder.CurrentLicense.IsTrial || !_companyIdHolder.CurrentLicense.IsValid
                    ? string.Empty
                    : $"Licensed to {_companyIdHolder.CurrentLicense.LicensedTo} ({_companyIdHolder.CurrentLicense.Type})";
            }

            // Navigate to setup if no company exists, otherwise dashboard
            if (company == null)
            {
                // This calls the method directly, not through the command, so `CanAccessSetup` is
                // not consulted. A user without Setup permission still lands on Setup when no
                // company exists.
                NavigateToSetup();
            }
            else
            {
                NavigateToDashboard();
            }
        }

        private async Task ApplyRolePermissionsAsync(UserRole role)
        {
            // The result is materialized once so `HasPermission` can scan the same list for each
            // feature without re-enumerating the service result.
            var permissions = (await _rolePermissionService.GetPermissionsForRoleAsync(role)).ToList();

            // Takes the first row whose `Feature` equals the name exactly, using case-sensitive
            // string equality. A missing feature yields false, and with duplicate rows the first
            // one decides.
            static bool HasPermission(List<Domain.Entities.RolePermission> perms, string feature)
                => perms.FirstOrDefault(p => p.Feature == feature)?.IsAllowed ?? false;

            // Administrator overrides all permissions
            CanAccessPayroll = role == Domain.Enums.UserRole.Administrator || HasPermission(permissions, "Payroll");
            CanAccessLeave = role == Domain.Enums.UserRole.Administrator || HasPermission(permissions, "Leave");
            CanAccessLoans = role == Domain.Enums.UserRole.Administrator || HasPermission(permissions, "Loans");
            CanAccessSetup = role == Domain.Enums.UserRole.Administrator || HasPermission(permissions, "Setup");
            CanAccessUserManagement = role == Domain.Enums.UserRole.Administrator || HasPermission(permissions, "UserManagement");
            CanAccessBackupRestore = role == Domain.Enums.UserRole.Administrator || HasPermission(permissions, "BackupRestore");
        }

        [RelayCommand]
        private void NavigateToDashboard()
        {
            CurrentViewTitle = "Dashboard";
            CurrentView = DashboardVm;
            // `LoadCommand` runs on every visit, so returning to a section reloads it rather than
            // showing stale data.
            DashboardVm.LoadCommand.Execute(null);
        }

        [RelayCommand]
        private void NavigateToEmployees()
        {
            CurrentViewTitle = "Employee Management";
            CurrentView = EmployeeListVm;
            EmployeeListVm.LoadCommand.Execute(null);
        }

        /// <summary>
        /// Payroll, Leave, Loans, Setup and User Management are gated by their permission flags.
        /// Dashboard, Employees and Reports have no `CanExecute` guard.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanAccessPayroll))]
        private void NavigateToPayroll()
        {
            CurrentViewTitle = "Payroll Processing";
            CurrentView = PayrollVm;
            PayrollVm.LoadCommand.Execute(null);
        }

        [RelayCommand]
        private void NavigateToReports()
        {
            CurrentViewTitle = "Reports";
            CurrentView = ReportsVm;
            ReportsVm.LoadCommand.Execute(null);
        }

        [RelayCommand(CanExecute = nameof(CanAccessLeave))]
        private void NavigateToLeave()
        {
            CurrentViewTitle = "Leave Management";
            CurrentView = LeaveVm;
            LeaveVm.LoadCommand.Execute(null);
        }

        [RelayCommand(CanExecute = nameof(CanAccessLoans))]
        private void NavigateToLoans()
        {
            CurrentViewTitle = "Loan Management";
            CurrentView = LoanVm;
            LoanVm.LoadCommand.Execute(null);
        }

        [RelayCommand(CanExecute = nameof(CanAccessSetup))]
        private void NavigateToSetup()
        {
            CurrentViewTitle = "System Setup";
            CurrentView = SetupVm;
            SetupVm.LoadCommand.Execute(null);
        }

        [RelayCommand(CanExecute = nameof(CanAccessUserManagement))]
        private void NavigateToUserManagement()
        {
            CurrentViewTitle = "User Management & Audit";
            CurrentView = UserManagementVm;
            UserManagementVm.LoadCommand.Execute(null);
        }

        [RelayCommand]
        private void ToggleNavigation()
        {
            IsNavigationOpen = !IsNavigationOpen;
        }

        [RelayCommand(CanExecute = nameof(CanAccessBackupRestore))]
        private async Task BackupDatabase()
        {
            // The suggested name embeds the local time as yyyyMMdd_HHmmss, so successive backups
            // get distinct default names.
            var dialog = new SaveFileDialog
            {
                Title = "Select Backup Location",
                Filter = "Database Files|*.db|All Files|*.*",
                FileName = $"GalriNex_Backup_{DateTime.Now:yyyyMMdd_HHmmss}.db"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // Only the folder of the chosen path reaches the backup service. The file name
                    // typed in the dialog is not passed on.
                    var dir = System.IO.Path.GetDirectoryName(dialog.FileName)!;
                    await _backupService.BackupDatabaseAsync(dir);
                    // The audit entry is written only after the backup call returns. Because it
                    // shares the try block, an audit failure is reported as "Backup failed" even
                    // though the backup itself completed.
                    await _auditService.LogAsync(_companyIdHolder.CurrentUserName, AuditAction.BackupCreated, "Database", null, $"Database backed up to {dir}");
                    System.Windows.MessageBox.Show("Database backed up successfully.", "Backup",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show($"Backup failed: {ex.Message}", "Error",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
        }

        [RelayCommand(CanExecute = nameof(CanAccessBackupRestore))]
        private async Task RestoreDatabase()
        {
            var result = System.Windows.MessageBox.Show(
                "WARNING: Restoring a backup will replace ALL current data.\n\n" +
                "The application will close after restore. Are you sure?",
                "Confirm Restore",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            // Any answer other than Yes aborts before the file picker opens.
            if (result != System.Windows.MessageBoxResult.Yes) return;

            var dialog = new OpenFileDialog
            {
                Title = "Select Backup File",
                Filter = "Database Files|*.db|All Files|*.*"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // The restore is given the full path of the selected file, unlike backup,
                    // which is given only a folder.
                    await _backupService.RestoreDatabaseAsync(dialog.FileName);
                    System.Windows.MessageBox.Show("Database restored successfully. The application will now close. Please restart.", "Restore Complete",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    // Shutdown happens only on success. If the restore throws, the error is shown
                    // and the application stays open.
                    System.Windows.Application.Current.Shutdown();
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show($"Restore failed: {ex.Message}", "Error",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
        }

        [RelayCommand]
        private async Task ShowHelp()
        {
            // "RootDialog" must match the identifier of a `DialogHost` in the window's visual tree
            // for the dialog to open. The await completes when the dialog closes.
            await MaterialDesignThemes.Wpf.DialogHost.Show(new HelpDialog(), "RootDialog");
        }

        [RelayCommand]
        private async Task ShowAbout()
        {
            // Uses the same "RootDialog" host as Help.
            await MaterialDesignThemes.Wpf.DialogHost.Show(new AboutDialog(), "RootDialog");
        }

        [RelayCommand]
        private async Task Logout()
        {
            // The logout audit entry is written only when a user is set. The message and shutdown
            // that follow happen in either case.
            if (_companyIdHolder.CurrentUser != null)
            {
                await _auditService.LogAsync(_companyIdHolder.CurrentUserName, AuditAction.Logout, "AppUser", _companyIdHolder.CurrentUser.Id,
                    $"User '{_companyIdHolder.CurrentUser.Username}' logged out.");
            }
            System.Windows.MessageBox.Show("You will be logged out. Please restart the application.", "Logout",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            // Logout is carried out as a full application shutdown. No session state is cleared
            // here.
            System.Windows.Application.Current.Shutdown();
        }
    }
}
