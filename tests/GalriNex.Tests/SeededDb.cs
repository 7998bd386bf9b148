using GalriNex.Application.Interfaces;
using GalriNex.Infrastructure.Data;
using GalriNex.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GalriNex.Tests;

/// <summary>
/// The services wired as App.ConfigureServices wires them, over a new SQLite file in a temp
/// folder that DbSeeder.SeedAsync has seeded.
/// </summary>
public sealed class SeededDb : IDisposable
{
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "galrinex-tests", Guid.NewGuid().ToString("N"));
    public string DbPath => Path.Combine(Folder, "payroll.db");
    public ServiceProvider Services { get; }
    public PayrollDbContext Db => Get<PayrollDbContext>();

    private SeededDb()
    {
        Directory.CreateDirectory(Folder);
        var services = new ServiceCollection();
        services.AddDbContext<PayrollDbContext>(options =>
            options.UseSqlite($"Data Source={DbPath}"),
            ServiceLifetime.Singleton, ServiceLifetime.Scoped);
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
        services.AddSingleton<IBackupService>(new BackupService(DbPath));
        services.AddTransient<IStatutoryRateService, StatutoryRateService>();
        services.AddTransient<IRolePermissionService, RolePermissionService>();
        services.AddSingleton<ILicenseService, LicenseService>();
        Services = services.BuildServiceProvider();
    }

    /// <summary>Seeds a new database the way App.OnStartup does, behind the real licence check.</summary>
    public static async Task<SeededDb> CreateAsync()
    {
        var db = new SeededDb();
        LicenseGuard.Initialize((LicenseService)db.Get<ILicenseService>());
        await DbSeeder.SeedAsync(db.Db);
        return db;
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public void Dispose()
    {
        Services.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
