/*
 * Builds an isolated, seeded payroll database for tests: each instance gets its own SQLite file
 * under a fresh temp folder and a service provider registered the way the app registers its
 * services. CreateAsync is the only way to get one, because it initialises the licence guard
 * before seeding. Company and employee helpers then write test data through the same context and
 * services. Dispose releases the provider, closes pooled connections to this file and deletes the
 * folder.
 */
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;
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
    /// <summary>
    /// A new GUID per instance gives each test its own folder and database file, so tests running
    /// in parallel never share data.
    /// </summary>
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "galrinex-tests", Guid.NewGuid().ToString("N"));
    public string DbPath => Path.Combine(Folder, "payroll.db");
    public ServiceProvider Services { get; }
    public PayrollDbContext Db => Get<PayrollDbContext>();

    private SeededDb()
    {
        Directory.CreateDirectory(Folder);
        var services = new ServiceCollection();
        // The context is a singleton, so Db and every service resolved from this provider share
        // one context and its tracked entities.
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
        // The backup service is handed this instance's path, so backups read the temp database
        // rather than any other file.
        services.AddSingleton<IBackupService>(new BackupService(DbPath));
        services.AddTransient<IStatutoryRateService, StatutoryRateService>();
        services.AddTransient<IRolePermissionService, RolePermissionService>();
        // A singleton, so the instance passed to LicenseGuard is the same one that services
        // resolve later.
        services.AddSingleton<ILicenseService, LicenseService>();
        Services = services.BuildServiceProvider();
    }

    /// <summary>Seeds a new database the way App.OnStartup does, behind the real licence check.</summary>
    public static async Task<SeededDb> CreateAsync()
    {
        var db = new SeededDb();
        // The guard is initialised before SeedAsync runs, matching the order the app uses at
        // startup.
        LicenseGuard.Initialize((LicenseService)db.Get<ILicenseService>());
        await DbSeeder.SeedAsync(db.Db);
        return db;
    }

    /// <summary>A company with two departments, written as SetupViewModel writes them.</summary>
    public async Task<Company> AddCompanyAsync()
    {
        var company = new Company { Name = "Acacia Ltd", KRAPin = "P051234567X", PayDay = 28, WorkDaysPerWeek = 5, CreatedBy = "System" };
        Db.Companies.Add(company);
        // Saving here lets the company's generated Id be read before the departments that
        // reference it are added.
        await Db.SaveChangesAsync();
        Db.Departments.AddRange(
            new Department { Name = "Finance", Code = "FIN", CompanyId = company.Id, CreatedBy = "System" },
            new Department { Name = "Operations", Code = "OPS", CompanyId = company.Id, CreatedBy = "System" });
        await Db.SaveChangesAsync();
        return company;
    }

    /// <summary>An active monthly-paid employee created through EmployeeService, as the employee form saves one.</summary>
    public async Task<Employee> AddEmployeeAsync(Company company, string firstName, decimal basicSalary,
        string department = "Finance", Action<Employee>? setup = null)
    {
        // NationalId, KRAPin and the account number below are built from this number, so they
        // change with each generated number.
        var number = await Get<IEmployeeService>().GenerateEmployeeNumberAsync(company.Id);
        var employee = new Employee
        {
            CompanyId = company.Id, EmployeeNumber = number, FirstName = firstName, LastName = "Otieno",
            DateOfBirth = new DateTime(1990, 1, 1), NationalId = "ID" + number, KRAPin = "A00" + number,
            DepartmentId = Db.Departments.First(d => d.CompanyId == company.Id && d.Name == department).Id,
            DesignationId = Db.Designations.First().Id, DateOfJoining = new DateTime(2024, 1, 1),
            BasicSalary = basicSalary, BankName = "Equity Bank", BankAccountNumber = "0123" + number,
            CreatedBy = "System"
        };
        // Runs after the defaults are set, so a test can override any field before the employee is
        // created.
        setup?.Invoke(employee);
        return await Get<IEmployeeService>().CreateEmployeeAsync(employee);
    }

    /// <summary>
    /// Resolves from the root provider and throws if T is not registered.
    /// </summary>
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public void Dispose()
    {
        Services.Dispose();
        // Only this file's pool: clearing every pool would close another test's idle connection,
        // whose checkpoint can fall between the main file and -wal copies of a backup.
        Microsoft.Data.Sqlite.SqliteConnection.ClearPool(new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={DbPath}"));
        // An IOException is ignored, so a locked folder may remain in the temp directory.
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
