/*
 * Starts the WPF payroll app in a fixed order: build the service container, validate the license
 * (showing the activation dialog when it is invalid or a trial), seed the SQLite database, show
 * the login window, and on successful login open the main window. ConfigureServices reads the
 * database path from settings.json through AppSettings before any service is registered.
 * CompanyIdHolder is singleton session state: startup stores the license and logged-in user on it,
 * and other services read CompanyId through a registered Func<int>.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using GalriNex.Infrastructure.Data;
using GalriNex.Application.Interfaces;
using GalriNex.Infrastructure.Services;
using GalriNex.UI.ViewModels;
using GalriNex.UI.Views;

namespace GalriNex.UI;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Built once in OnStartup and disposed in OnExit.
    /// </summary>
    private ServiceProvider? _serviceProvider;
    /// <summary>
    /// Set only by ConfigureServices and empty until then; static so other code can read the
    /// resolved path through DbPath.
    /// </summary>
    private static string _dbPath = string.Empty;
    public static string DbPath => _dbPath;

    /// <summary>
    /// Every early exit calls Shutdown and then returns, because the explicit shutdown mode would
    /// otherwise leave the process running with no window open.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Before login, closing a window must not shut the app down
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Run integrity check before anything else
        IntegrityCheck.Initialize();

        var services = new ServiceCollection();
        ConfigureServices(services);

        _serviceProvider = services.BuildServiceProvider();

        // Initialize license guard with license service
        var licenseSvcEarly = _serviceProvider.GetRequiredService<ILicenseService>();
        // This first result decides whether the activation dialog appears and, if no dialog is
        // needed, later sets the main window title.
        var licenseResult = licenseSvcEarly.ValidateLicense();
        // The guard is initialized only when the registered implementation is the concrete
        // LicenseService; being a singleton, it is the same instance App uses.
        if (licenseSvcEarly is LicenseService licenseService)
            LicenseGuard.Initialize(licenseService);

        // ── License Activation ──
        if (!licenseResult.IsValid || licenseResult.IsTrial)
        {
            // Handlers are attached before ShowDialog blocks; both set IsLicenseValid and
            // DialogResult to true, while closing the dialog any other way leaves DialogResult not
            // true and exits with code 0.
            var activationVm = _serviceProvider.GetRequiredService<LicenseActivationViewModel>();
            var activationWindow = new LicenseActivationWindow { DataContext = activationVm };
            activationVm.ActivationSucceeded += activationWindow.OnActivationSucceeded;
            activationVm.ContinueTrial += activationWindow.OnContinueTrial;
            var result = activationWindow.ShowDialog();
            if (result != true || !activationWindow.IsLicenseValid)
            {
                Shutdown(0);
                return;
            }
            // Revalidated because activation may have changed the license state, and the guard is
            // refreshed to match; if the new result is still invalid the app exits with code 1.
            licenseResult = licenseSvcEarly.ValidateLicense();
            LicenseGuard.Refresh();
            if (!licenseResult.IsValid)
            {
                MessageBox.Show(
                    "License validation failed. The application will now close.",
                    "License Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
                return;
            }
        }

        // Apply license to CompanyIdHolder
        var holder = _serviceProvider.GetRequiredService<CompanyIdHolder>();
        // Stored on the shared singleton so other components can read the license outcome.
        holder.CurrentLicense = licenseResult;

        try
        {
            // The context is registered as scoped, so seeding gets its own scope, which is
            // disposed when this block ends.
            using var scope = _serviceProvider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PayrollDbContext>();
            await DbSeeder.SeedAsync(db);
        }
        catch (Exception ex)
        {
            // Any seeding failure stops the app with exit code 1 before the login window appears.
            MessageBox.Show($"Failed to initialize database:\n{ex.Message}",
                "Startup Error", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        // From here, closing the last open window ends the app.
        ShutdownMode = ShutdownMode.OnLastWindowClose;

        // Show login window first
        var loginVm = _serviceProvider.GetRequiredService<LoginViewModel>();
        var loginWindow = new LoginWindow { DataContext = loginVm };

        // The user is stored on the holder before the main window and view model are resolved.
        loginVm.LoginSucceeded += () =>
        {
            holder.CurrentUser = loginVm.AuthenticatedUser;
            var mainWindow = _serviceProvider.GetRequiredService<MainWindow>();
            var mainVm = _serviceProvider.GetRequiredService<MainViewModel>();
            mainWindow.DataContext = mainVm;
            // Update title based on license
            if (licenseResult.IsTrial)
            {
                // With 5 trial days left the title reads "galriNex – TRIAL (5 days remaining)"; if
                // the result is neither a trial nor valid, the title is left unchanged.
                mainWindow.Title = $"galriNex – TRIAL ({licenseResult.TrialDaysRemaining} days remaining)";
            }
            else if (licenseResult.IsValid)
            {
                mainWindow.Title = $"galriNex – Licensed to {licenseResult.LicensedTo}";
            }
            mainWindow.Show();
            // Not awaited, so the handler goes on to close the login window immediately;
            // exceptions from initialization are not observed here.
            _ = mainVm.InitializeAsync();
            // Closed only after the main window is shown, so OnLastWindowClose does not see zero
            // windows and end the app.
            loginWindow.Close();
        };

        loginWindow.Show();
    }

    private void ConfigureServices(IServiceCollection services)
    {
        // Load saved settings
        var settings = AppSettings.Load();

        // Determine DB path: use saved setting or default
        if (!string.IsNullOrWhiteSpace(settings.DatabasePath) &&
            Directory.Exists(Path.GetDirectoryName(settings.DatabasePath)))
        {
            // The saved path is used only when it is non-blank and its folder exists; otherwise
            // the default is the galriNex folder under the roaming application data folder.
            _dbPath = settings.DatabasePath;
        }
        else
        {
            _dbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "galriNex", "payroll.db");
        }

        // Creates the folder for the default path on first run.
        var dbDir = Path.GetDirectoryName(_dbPath)!;
        if (!Directory.Exists(dbDir)) Directory.CreateDirectory(dbDir);

        // Database
        services.AddDbContext<PayrollDbContext>(options =>
            options.UseSqlite($"Data Source={_dbPath}"),
            ServiceLifetime.Singleton, ServiceLifetime.Scoped);

        // Application services
        services.AddTransient<IPayrollCalculationService, PayrollCalculationService>();
        services.AddTransient<IEmployeeService, EmployeeService>();
        services.AddTransient<IPayrollService, PayrollService>();
        services.AddTransient<ILeaveService, LeaveService>();
        services.AddTransient<ILoanService, LoanService>();
        services.AddTransient<ISalaryAdvanceService, SalaryAdvanceService>();
        services.AddTransient<IDashboardService, DashboardService>();
        services.AddTransient<IReportService, ReportService>();
        services.AddTransient<IAuthService, AuthService>();
        services.AddTransient<IAuditService, AuditService>();
        // Built with the path as it is now, so it does not follow later changes to the database
        // setting.
        services.AddSingleton<IBackupService>(new BackupService(_dbPath));
        services.AddTransient<IStatutoryRateService, StatutoryRateService>();
        services.AddTransient<IRolePermissionService, RolePermissionService>();
        services.AddSingleton<ILicenseService, LicenseService>();

        // Session context — shared singleton, set after login
        services.AddSingleton<CompanyIdHolder>();
        // The delegate reads CompanyId on each call, so consumers built earlier still see later
        // changes on the holder.
        services.AddSingleton<Func<int>>(sp => () => sp.GetRequiredService<CompanyIdHolder>().CompanyId);

        // ViewModels
        services.AddTransient<LoginViewModel>();
        // Singletons, like MainWindow below: one instance for the whole app lifetime.
        services.AddSingleton<MainViewModel>();
        services.AddTransient<DashboardViewModel>();
        services.AddTransient<EmployeeListViewModel>();
        services.AddTransient<PayrollViewModel>();
        services.AddTransient<ReportsViewModel>();
        services.AddTransient<LeaveViewModel>();
        services.AddTransient<LoanViewModel>();
        services.AddTransient<SetupViewModel>();
        services.AddTransient<UserManagementViewModel>();
        services.AddTransient<LicenseActivationViewModel>();

        // Windows
        services.AddSingleton<MainWindow>();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The null check covers an exit before the container was built.
        _serviceProvider?.Dispose();
        base.OnExit(e);
    }
}

// ─── Shared session holder ───────────────────────────────────

public class CompanyIdHolder
{
    /// <summary>
    /// Defaults to 1; nothing in this file changes it.
    /// </summary>
    public int CompanyId { get; set; } = 1;
    /// <summary>
    /// Falls back to "System" while no user is logged in.
    /// </summary>
    public string? CurrentUserName => CurrentUser?.FullName ?? "System";
    public Domain.Entities.AppUser? CurrentUser { get; set; }
    public Domain.Entities.LicenseValidationResult? CurrentLicense { get; set; }
}

// ─── Application Settings ────────────────────────────────────

public class AppSettings
{
    private static readonly string SettingsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "galriNex");
    private static readonly string SettingsFile = Path.Combine(SettingsDir, "settings.json");

    public string? DatabasePath { get; set; }

    /// <summary>
    /// A missing file, an unreadable or malformed file, or JSON null all yield default settings
    /// with a null DatabasePath.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsFile))
            {
                var json = File.ReadAllText(SettingsFile);
                return JsonSerializer.Deserialize<AppSettings>(json) ?? new();
            }
        }
        catch { }
        return new();
    }

    /// <summary>
    /// Creates the folder if needed and overwrites the file with indented JSON; unlike Load, any
    /// I/O error propagates to the caller.
    /// </summary>
    public void Save()
    {
        if (!Directory.Exists(SettingsDir)) Directory.CreateDirectory(SettingsDir);
        var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(SettingsFile, json);
    }
}
