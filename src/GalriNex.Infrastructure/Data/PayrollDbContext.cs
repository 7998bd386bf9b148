/*
 * The Entity Framework Core context for the payroll database, with one DbSet per stored entity.
 * Its model adds unique indexes that stop duplicate role permissions, custom rate codes, payroll
 * periods and attendance rows. The options, and with them the database provider and connection,
 * come from whoever builds the context. The license classes have no set here and are not stored
 * through it.
 */
using Microsoft.EntityFrameworkCore;
using GalriNex.Domain.Entities;

namespace GalriNex.Infrastructure.Data;

public class PayrollDbContext : DbContext
{
    public PayrollDbContext(DbContextOptions<PayrollDbContext> options) : base(options) { }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on every read. EF Core hands back the same set for one
    /// context, so keeping a reference or reading it again makes no difference.
    /// </summary>
    public DbSet<Company> Companies => Set<Company>();
    public DbSet<Department> Departments => Set<Department>();
    public DbSet<Designation> Designations => Set<Designation>();
    public DbSet<Bank> Banks => Set<Bank>();
    public DbSet<BankBranch> BankBranches => Set<BankBranch>();
    public DbSet<Employee> Employees => Set<Employee>();
    public DbSet<EmployeeAllowance> EmployeeAllowances => Set<EmployeeAllowance>();
    public DbSet<EmployeeDeduction> EmployeeDeductions => Set<EmployeeDeduction>();
    public DbSet<OvertimeRecord> OvertimeRecords => Set<OvertimeRecord>();
    public DbSet<BonusRecord> BonusRecords => Set<BonusRecord>();
    public DbSet<PayrollPeriod> PayrollPeriods => Set<PayrollPeriod>();
    public DbSet<PayrollEntry> PayrollEntries => Set<PayrollEntry>();
    public DbSet<PayrollEntryDetail> PayrollEntryDetails => Set<PayrollEntryDetail>();
    public DbSet<AttendanceRecord> AttendanceRecords => Set<AttendanceRecord>();
    public DbSet<LeaveRecord> LeaveRecords => Set<LeaveRecord>();
    public DbSet<LeaveBalance> LeaveBalances => Set<LeaveBalance>();
    public DbSet<PublicHoliday> PublicHolidays => Set<PublicHoliday>();
    public DbSet<Loan> Loans => Set<Loan>();
    public DbSet<LoanRepayment> LoanRepayments => Set<LoanRepayment>();
    public DbSet<SalaryAdvance> SalaryAdvances => Set<SalaryAdvance>();
    public DbSet<AppUser> AppUsers => Set<AppUser>();
    public DbSet<AuditTrail> AuditTrails => Set<AuditTrail>();
    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();
    public DbSet<TaxTable> TaxTables => Set<TaxTable>();
    public DbSet<TaxBand> TaxBands => Set<TaxBand>();
    public DbSet<NSSFRate> NSSFRates => Set<NSSFRate>();
    public DbSet<SHIFRate> SHIFRates => Set<SHIFRate>();
    public DbSet<StatutorySettings> StatutorySettings => Set<StatutorySettings>();
    public DbSet<CustomStatutoryRate> CustomStatutoryRates => Set<CustomStatutoryRate>();

    /// <summary>
    /// The unique indexes match the ones DbSeeder's SQL creates on existing databases.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Saving a second row for the same role and feature fails at the database, so permission
        // edits must update existing rows.
        modelBuilder.Entity<RolePermission>().HasIndex(rp => new { rp.Role, rp.Feature }).IsUnique();
        modelBuilder.Entity<CustomStatutoryRate>().HasIndex(r => r.Code).IsUnique();
        // Week number is part of the key, so weekly periods within one month differ only by it.
        modelBuilder.Entity<PayrollPeriod>()
            .HasIndex(p => new { p.CompanyId, p.Year, p.Month, p.PayFrequency, p.WeekNumber }).IsUnique();
        // One attendance row per employee and period.
        modelBuilder.Entity<AttendanceRecord>().HasIndex(a => new { a.EmployeeId, a.PayrollPeriodId }).IsUnique();
    }
}
