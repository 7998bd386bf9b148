/*
 * Brings a SQLite payroll database up to the schema the entity model expects and fills it with
 * starting data, all driven by one SeedAsync call. Existing databases are patched with raw SQL
 * that renames legacy columns, creates missing tables and adds columns. Each statement's failure
 * is swallowed, so the same script can run on every start. A brand-new file is instead built whole
 * by EnsureCreatedAsync after those patch steps return early. Period totals are then repaired,
 * statutory rates and role permissions go into empty tables, and the remaining reference rows are
 * added only while no company exists; HashPassword and VerifyPassword share one iteration count
 * and one "salt:hash" layout.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;

namespace GalriNex.Infrastructure.Data;

/// <summary>
/// Static and stateless: every method works only through the context passed in, so the caller
/// controls the context's lifetime and connection.
/// </summary>
public static class DbSeeder
{
    /// <summary>
    /// Order matters here. If the table patches ran before the NHIF rename, they would create an
    /// empty SHIFRates table, the NHIFRates rename would then fail, and the legacy table and its
    /// rows would be dropped. EnsureCreatedAsync only builds a schema for a database that does not
    /// exist yet, so existing files rely entirely on the raw SQL steps that run before it.
    /// </summary>
    public static async Task SeedAsync(PayrollDbContext context)
    {
        // Migrate: rename NHIF columns to SHIF if needed (legacy databases)
        await MigrateNhifToShifAsync(context);

        // Migrate: ensure statutory tables exist (for databases created before these features)
        await EnsureStatutoryTablesAsync(context);

        // For a new database file both patch methods returned at CanConnectAsync, so this call
        // creates every table from the model; for an existing file it leaves the schema as the
        // patches left it.
        await context.Database.EnsureCreatedAsync();

        // Migrate: recalculate payroll period totals for periods that have entries but zero totals
        await RepairPayrollPeriodTotalsAsync(context);

        // Add new statutory data if missing (e.g., SHIF, updated NSSF)
        await SeedStatutoryRatesAsync(context);

        // Seed role-based access control permissions
        await SeedRolePermissionsAsync(context);

        // Everything above runs on every start, so existing databases pick up new statutory rows
        // and permissions; only the admin user, banks and designations wait on an empty Companies
        // table, and each of those blocks also has its own emptiness check.
        if (await context.Companies.AnyAsync())
            return; // Already seeded

        // Seed admin user
        if (!await context.AppUsers.AnyAsync())
        {
            // Created only when no user exists, so a deployment that already has users keeps them;
            // the stored hash uses the PBKDF2 "salt:hash" form that VerifyPassword reads.
            var admin = new AppUser
            {
                Username = "admin",
                PasswordHash = HashPassword("admin123"),
                FullName = "System Administrator",
                Email = "admin@payroll.example",
                Role = UserRole.Administrator,
                IsActive = true,
                CreatedBy = "System"
            };
            context.AppUsers.Add(admin);
            // Each block saves on its own, so an exception while inserting banks or designations
            // still leaves the admin user stored.
            await context.SaveChangesAsync();
        }

        // Seed Kenyan banks
        if (!await context.Banks.AnyAsync())
        {
            // Codes are strings rather than numbers, and the last entry has no SwiftCode, so that
            // property keeps its default.
            var banks = new[]
            {
                new Bank { Name = "Kenya Commercial Bank", Code = "01", SwiftCode = "KCBLKENX", CreatedBy = "System" },
                new Bank { Name = "Standard Chartered Bank", Code = "02", SwiftCode = "SCBLKENX", CreatedBy = "System" },
                new Bank { Name = "Barclays Bank of Kenya (ABSA)", Code = "03", SwiftCode = "BABORKENX", CreatedBy = "System" },
                new Bank { Name = "Co-operative Bank of Kenya", Code = "11", SwiftCode = "KCOOKENA", CreatedBy = "System" },
                new Bank { Name = "Equity Bank", Code = "68", SwiftCode = "EABORKENX", CreatedBy = "System" },
                new Bank { Name = "NCBA Bank", Code = "07", SwiftCode = "CBAFKENX", CreatedBy = "System" },
                new Bank { Name = "I&M Bank", Code = "57", SwiftCode = "IMBLKENX", CreatedBy = "System" },
                new Bank { Name = "Diamond Trust Bank", Code = "63", SwiftCode = "DTBKKENX", CreatedBy = "System" },
                new Bank { Name = "Stanbic Bank", Code = "31", SwiftCode = "SBICKENX", CreatedBy = "System" },
                new Bank { Name = "Family Bank", Code = "70", SwiftCode = "FABORKENX", CreatedBy = "System" },
                new Bank { Name = "M-PESA", Code = "MP", CreatedBy = "System" },
            };
            context.Banks.AddRange(banks);
            await context.SaveChangesAsync();
        }

        // Seed common designations
        if (!await context.Designations.AnyAsync())
        {
            // GradeLevel rises by one per entry, from 1 on the first title to 8 on the last.
            var designations = new[]
            {
                new Designation { Title = "Managing Director", Code = "MD", GradeLevel = 1, CreatedBy = "System" },
                new Designation { Title = "Director", Code = "DIR", GradeLevel = 2, CreatedBy = "System" },
                new Designation { Title = "Senior Manager", Code = "SM", GradeLevel = 3, CreatedBy = "System" },
                new Designation { Title = "Manager", Code = "MGR", GradeLevel = 4, CreatedBy = "System" },
                new Designation { Title = "Senior Officer", Code = "SO", GradeLevel = 5, CreatedBy = "System" },
                new Designation { Title = "Officer", Code = "OFF", GradeLevel = 6, CreatedBy = "System" },
                new Designation { Title = "Assistant", Code = "AST", GradeLevel = 7, CreatedBy = "System" },
                new Designation { Title = "Intern", Code = "INT", GradeLevel = 8, CreatedBy = "System" },
            };
            context.Designations.AddRange(designations);
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Ensures that statutory-related tables exist in the database.
    /// Uses CREATE TABLE IF NOT EXISTS to avoid errors when tables already exist.
    /// </summary>
    private static async Task EnsureStatutoryTablesAsync(PayrollDbContext context)
    {
        // Check connection first (for FILE databases that don't exist yet)
        try
        {
            // A missing file makes this return false and the method exit, so a new database gets
            // its schema only from the model through EnsureCreatedAsync rather than from these
            // partial statements.
            if (!await context.Database.CanConnectAsync())
                return; // Database file doesn't exist yet, migration will handle it later
        }
        catch
        {
            return; // Can't connect, skip migration
        }

        // Each statement uses IF NOT EXISTS, so a table that already exists is left as it is and
        // never gains columns here; columns for older tables are added separately by the ALTER
        // TABLE statements below. Amount and rate columns are TEXT with string defaults such as
        // '0'.
        var migrations = new[]
        {
            // PayrollEntryDetail table
            @"CREATE TABLE IF NOT EXISTS PayrollEntryDetails (
                Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                PayrollEntryId INTEGER NOT NULL,
                Category TEXT NOT NULL DEFAULT '',
                ItemName TEXT NOT NULL DEFAULT '',
                Amount TEXT NOT NULL DEFAULT '0',
                Notes TEXT,
                CreatedAt TEXT NOT NULL DEFAULT '',
                UpdatedAt TEXT,
                CreatedBy TEXT NOT NULL DEFAULT '',
                UpdatedBy TEXT,
                IsActive INTEGER NOT NULL DEFAULT 1,
                FOREIGN KEY (PayrollEntryId) REFERENCES PayrollEntries(Id) ON DELETE CASCADE
            )",
            // TaxTable table
            @"CREATE TABLE IF NOT EXISTS TaxTables (
                Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                Year INTEGER NOT NULL,
                Description TEXT NOT NULL DEFAULT '',
                EffectiveFrom TEXT NOT NULL,
                EffectiveTo TEXT,
                CreatedAt TEXT NOT NULL DEFAULT '',
                UpdatedAt TEXT,
                CreatedBy TEXT NOT NULL DEFAULT '',
                UpdatedBy TEXT,
                IsActive INTEGER NOT NULL DEFAULT 1
            )",
            // TaxBand table
            @"CREATE TABLE IF NOT EXISTS TaxBands (
                Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                TaxTableId INTEGER NOT NULL,
                LowerLimit TEXT NOT NULL DEFAULT '0',
                UpperLimit TEXT,
                Rate TEXT NOT NULL DEFAULT '0',
                CreatedAt TEXT NOT NULL DEFAULT '',
                UpdatedAt TEXT,
                CreatedBy TEXT NOT NULL DEFAULT '',
                UpdatedBy TEXT,
                IsActive INTEGER NOT NULL DEFAULT 1,
                FOREIGN KEY (TaxTableId) REFERENCES TaxTables(Id)
            )",
            // SHIFRate table
            @"CREATE TABLE IF NOT EXISTS SHIFRates (
                Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                EmployeeRate TEXT NOT NULL DEFAULT '0',
                EmployerRate TEXT NOT NULL DEFAULT '0',
                EffectiveFrom TEXT NOT NULL,
                EffectiveTo TEXT,
                CreatedAt TEXT NOT NULL DEFAULT '',
                UpdatedAt TEXT,
                CreatedBy TEXT NOT NULL DEFAULT '',
                UpdatedBy TEXT,
                IsActive INTEGER NOT NULL DEFAULT 1
            )",
            // NSSFRate table
            @"CREATE TABLE IF NOT EXISTS NSSFRates (
                Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                TierILimit TEXT NOT NULL DEFAULT '0',
                TierIILimit TEXT NOT NULL DEFAULT '0',
                EmployeeRateTierI TEXT NOT NULL DEFAULT '0',
                EmployeeRateTierII TEXT NOT NULL DEFAULT '0',
                EmployerRateTierI TEXT NOT NULL DEFAULT '0',
                EmployerRateTierII TEXT NOT NULL DEFAULT '0',
                EffectiveFrom TEXT NOT NULL,
                EffectiveTo TEXT,
                CreatedAt TEXT NOT NULL DEFAULT '',
                UpdatedAt TEXT,
                CreatedBy TEXT NOT NULL DEFAULT '',
                UpdatedBy TEXT,
                IsActive INTEGER NOT NULL DEFAULT 1
            )",
            // StatutorySettings table
            @"CREATE TABLE IF NOT EXISTS StatutorySettings (
                Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                Year INTEGER NOT NULL,
                PersonalRelief TEXT NOT NULL DEFAULT '0',
                InsuranceReliefRate TEXT NOT NULL DEFAULT '0',
                InsuranceReliefMax TEXT NOT NULL DEFAULT '0',
                DisabilityExemptionLimit TEXT NOT NULL DEFAULT '0',
                HousingLevyRate TEXT NOT NULL DEFAULT '0',
                HousingLevyEmployerRate TEXT NOT NULL DEFAULT '0',
                MaxPensionContribution TEXT NOT NULL DEFAULT '0',
                MortgageInterestLimit TEXT NOT NULL DEFAULT '0',
                EffectiveFrom TEXT NOT NULL,
                EffectiveTo TEXT,
                CreatedAt TEXT NOT NULL DEFAULT '',
                UpdatedAt TEXT,
                CreatedBy TEXT NOT NULL DEFAULT '',
                UpdatedBy TEXT,
                IsActive INTEGER NOT NULL DEFAULT 1
            )",
            // PublicHoliday table
            @"CREATE TABLE IF NOT EXISTS PublicHolidays (
                Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                Date TEXT NOT NULL,
                Name TEXT NOT NULL DEFAULT '',
                IsRecurring INTEGER NOT NULL DEFAULT 0,
                RecurringMonth INTEGER,
                RecurringDay INTEGER,
                CreatedAt TEXT NOT NULL DEFAULT '',
                UpdatedAt TEXT,
                CreatedBy TEXT NOT NULL DEFAULT '',
                UpdatedBy TEXT,
                IsActive INTEGER NOT NULL DEFAULT 1
            )",
            // RolePermission table (granular role-based access control)
            @"CREATE TABLE IF NOT EXISTS RolePermissions (
                Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                Role INTEGER NOT NULL,
                Feature TEXT NOT NULL DEFAULT '',
                IsAllowed INTEGER NOT NULL DEFAULT 0,
                CreatedAt TEXT NOT NULL DEFAULT '',
                UpdatedAt TEXT,
                CreatedBy TEXT NOT NULL DEFAULT '',
                UpdatedBy TEXT,
                IsActive INTEGER NOT NULL DEFAULT 1
            )",
            // CustomStatutoryRate table (user-defined statutory deductions)
            @"CREATE TABLE IF NOT EXISTS CustomStatutoryRates (
                Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL DEFAULT '',
                Code TEXT NOT NULL DEFAULT '',
                Description TEXT,
                CalculationType INTEGER NOT NULL DEFAULT 0,
                EmployeeRate TEXT NOT NULL DEFAULT '0',
                EmployerRate TEXT NOT NULL DEFAULT '0',
                MaxEmployeeAmount TEXT NOT NULL DEFAULT '0',
                MaxEmployerAmount TEXT NOT NULL DEFAULT '0',
                IsPreTax INTEGER NOT NULL DEFAULT 0,
                EffectiveFrom TEXT NOT NULL,
                EffectiveTo TEXT,
                CreatedAt TEXT NOT NULL DEFAULT '',
                UpdatedAt TEXT,
                CreatedBy TEXT NOT NULL DEFAULT '',
                UpdatedBy TEXT,
                IsActive INTEGER NOT NULL DEFAULT 1
            )",
        };

        // Each statement has its own try, so one failing CREATE does not stop the later tables
        // from being created.
        foreach (var sql in migrations)
        {
            try
            {
                await context.Database.ExecuteSqlRawAsync(sql);
            }
            catch
            {
                // Table might already exist or database schema differs — safe to ignore
            }
        }

        // Ensure HousingLevyEmployerRate column exists on StatutorySettings (legacy DBs)
        try
        {
            // Needed because a StatutorySettings table created before this column existed is
            // skipped by CREATE TABLE IF NOT EXISTS above; on a table that already has it, SQLite
            // rejects the duplicate column and the catch ignores that.
            await context.Database.ExecuteSqlRawAsync(
                @"ALTER TABLE StatutorySettings ADD COLUMN HousingLevyEmployerRate TEXT NOT NULL DEFAULT '0'");
        }
        catch
        {
            // Column already exists — safe to ignore
        }

        // Ensure unique index on RolePermission(Role, Feature)
        try
        {
            // With this index the table can hold only one row per role and feature; creating it
            // fails if duplicate pairs already exist, and that failure is ignored.
            await context.Database.ExecuteSqlRawAsync(
                "CREATE UNIQUE INDEX IF NOT EXISTS IX_RolePermissions_Role_Feature ON RolePermissions (Role, Feature)");
        }
        catch { }

        // Ensure unique index on CustomStatutoryRate(Code)
        try
        {
            // Once this index exists, no two custom statutory rates can share a Code.
            await context.Database.ExecuteSqlRawAsync(
                "CREATE UNIQUE INDEX IF NOT EXISTS IX_CustomStatutoryRates_Code ON CustomStatutoryRates (Code)");
        }
        catch { }

        // Clean up orphaned payroll entry details
        try
        {
            // Removes detail rows whose PayrollEntryId matches no PayrollEntries row, so every
            // remaining detail has a parent entry.
            await context.Database.ExecuteSqlRawAsync(
                "DELETE FROM PayrollEntryDetails WHERE PayrollEntryId NOT IN (SELECT Id FROM PayrollEntries)");
        }
        catch
        {
            // No orphaned records — safe to ignore
        }

        // Leave Management columns (added in recent version)
        var leaveMigrations = new[]
        {
            // LeaveBalance — split sick fields + tracking columns
            "ALTER TABLE LeaveBalances ADD COLUMN SickFullPayEntitlement TEXT NOT NULL DEFAULT '7'",
            "ALTER TABLE LeaveBalances ADD COLUMN SickHalfPayEntitlement TEXT NOT NULL DEFAULT '7'",
            "ALTER TABLE LeaveBalances ADD COLUMN SickFullPayUsed TEXT NOT NULL DEFAULT '0'",
            "ALTER TABLE LeaveBalances ADD COLUMN SickHalfPayUsed TEXT NOT NULL DEFAULT '0'",
            "ALTER TABLE LeaveBalances ADD COLUMN CarryForwardExpiry TEXT",
            "ALTER TABLE LeaveBalances ADD COLUMN CompletedMonths INTEGER NOT NULL DEFAULT 12",
        };
        // Existing leave balances get 7 full-pay and 7 half-pay sick days and 12 completed months
        // from the column defaults; each ALTER is tried alone, so one column that already exists
        // does not block the rest.
        foreach (var sql in leaveMigrations)
        {
            try { await context.Database.ExecuteSqlRawAsync(sql); }
            catch { }
        }

        // Migrate LeaveBalance: drop old SickEntitlement and SickUsed columns if they exist
        try
        {
            // Runs after the split sick columns are added; no values are copied from the old
            // columns, so the new ones start from their defaults.
            await context.Database.ExecuteSqlRawAsync(
                "ALTER TABLE LeaveBalances DROP COLUMN SickEntitlement");
        }
        catch { /* Column doesn't exist or can't be dropped — safe to ignore */ }

        // Kept in a separate try from the previous drop, so a failure on one column still lets the
        // other be attempted.
        try
        {
            await context.Database.ExecuteSqlRawAsync(
                "ALTER TABLE LeaveBalances DROP COLUMN SickUsed");
        }
        catch { /* Column doesn't exist or can't be dropped — safe to ignore */ }

        // LeaveRecord cancellation columns
        var leaveRecordMigrations = new[]
        {
            "ALTER TABLE LeaveRecords ADD COLUMN CancelledBy TEXT",
            "ALTER TABLE LeaveRecords ADD COLUMN CancelledDate TEXT",
            "ALTER TABLE LeaveRecords ADD COLUMN CancellationReason TEXT",
        };
        // Existing leave records get NULL in each of the three cancellation columns, since none
        // has a default.
        foreach (var sql in leaveRecordMigrations)
        {
            try { await context.Database.ExecuteSqlRawAsync(sql); }
            catch { }
        }

        // Employee PayFrequency + PayRateType columns
        var employeePayMigrations = new[]
        {
            "ALTER TABLE Employees ADD COLUMN PayFrequency INTEGER NOT NULL DEFAULT 0",
            "ALTER TABLE Employees ADD COLUMN PayRateType INTEGER NOT NULL DEFAULT 0",
            "ALTER TABLE Employees ADD COLUMN DailyRate TEXT",
            "ALTER TABLE Employees ADD COLUMN HourlyRate TEXT",
            "ALTER TABLE Employees ADD COLUMN DefaultDaysPerWeek TEXT",
            "ALTER TABLE Employees ADD COLUMN DefaultHoursPerDay TEXT",
        };
        // Existing employees get value 0 for PayFrequency and PayRateType, and NULL for the rate
        // and default-day or hour columns until set.
        foreach (var sql in employeePayMigrations)
        {
            try { await context.Database.ExecuteSqlRawAsync(sql); }
            catch { }
        }

        // Company WorkDaysPerWeek column
        try { await context.Database.ExecuteSqlRawAsync("ALTER TABLE Companies ADD COLUMN WorkDaysPerWeek TEXT NOT NULL DEFAULT '5'"); }
        catch { }

        // PayrollPeriod PayFrequency + WeekNumber columns
        var periodMigrations = new[]
        {
            "ALTER TABLE PayrollPeriods ADD COLUMN PayFrequency INTEGER NOT NULL DEFAULT 0",
            "ALTER TABLE PayrollPeriods ADD COLUMN WeekNumber INTEGER",
        };
        // Existing periods get PayFrequency 0 and a NULL WeekNumber, and both columns are part of
        // the composite index below.
        foreach (var sql in periodMigrations)
        {
            try { await context.Database.ExecuteSqlRawAsync(sql); }
            catch { }
        }

        // Drop old unique index and create new one with PayFrequency + WeekNumber
        try { await context.Database.ExecuteSqlRawAsync("DROP INDEX IF EXISTS IX_PayrollPeriods_CompanyId_Year_Month"); }
        catch { }
        // The old index is dropped first so a company can hold several periods for the same year
        // and month when PayFrequency or WeekNumber differ, such as weekly periods. Creating the
        // new index fails, and is ignored, if existing rows already collide on all five columns.
        try { await context.Database.ExecuteSqlRawAsync("CREATE UNIQUE INDEX IF NOT EXISTS IX_PayrollPeriods_CompanyId_Year_Month_PayFrequency_WeekNumber ON PayrollPeriods (CompanyId, Year, Month, PayFrequency, WeekNumber)"); }
        catch { }

        // PayrollEntry new columns
        var entryMigrations = new[]
        {
            "ALTER TABLE PayrollEntries ADD COLUMN PayRateType INTEGER NOT NULL DEFAULT 0",
            "ALTER TABLE PayrollEntries ADD COLUMN PayFrequency INTEGER NOT NULL DEFAULT 0",
            "ALTER TABLE PayrollEntries ADD COLUMN DaysWorked TEXT NOT NULL DEFAULT '0'",
            "ALTER TABLE PayrollEntries ADD COLUMN HoursWorked TEXT NOT NULL DEFAULT '0'",
            "ALTER TABLE PayrollEntries ADD COLUMN UnpaidLeaveDays TEXT NOT NULL DEFAULT '0'",
            "ALTER TABLE PayrollEntries ADD COLUMN PublicHolidayDays TEXT NOT NULL DEFAULT '0'",
            "ALTER TABLE PayrollEntries ADD COLUMN AbsentDays TEXT NOT NULL DEFAULT '0'",
            "ALTER TABLE PayrollEntries ADD COLUMN AbsenceDeduction TEXT NOT NULL DEFAULT '0'",
        };
        // Every new entry column defaults to zero, so processed entries keep their stored figures
        // and read zero for the new day counts and amounts.
        foreach (var sql in entryMigrations)
        {
            try { await context.Database.ExecuteSqlRawAsync(sql); }
            catch { }
        }

        // AttendanceRecord table
        try
        {
            // The table and its index share one try, so if the table statement fails the unique
            // index is not attempted. Unlike the tables above, CreatedAt defaults to the current
            // UTC time through SQLite's datetime('now').
            await context.Database.ExecuteSqlRawAsync(@"
                CREATE TABLE IF NOT EXISTS AttendanceRecords (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    EmployeeId INTEGER NOT NULL,
                    PayrollPeriodId INTEGER NOT NULL,
                    DaysWorked TEXT NOT NULL DEFAULT '0',
                    HoursWorked TEXT NOT NULL DEFAULT '0',
                    Notes TEXT,
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                    UpdatedAt TEXT,
                    CreatedBy TEXT NOT NULL DEFAULT '',
                    UpdatedBy TEXT,
                    IsActive INTEGER NOT NULL DEFAULT 1,
                    FOREIGN KEY (EmployeeId) REFERENCES Employees(Id),
                    FOREIGN KEY (PayrollPeriodId) REFERENCES PayrollPeriods(Id)
                )");
            // Allows at most one attendance row per employee per payroll period.
            await context.Database.ExecuteSqlRawAsync(@"
                CREATE UNIQUE INDEX IF NOT EXISTS IX_AttendanceRecords_EmployeeId_PayrollPeriodId
                ON AttendanceRecords (EmployeeId, PayrollPeriodId)");
        }
        catch { }

        // Existing allowances become not auto-calculated with a '0' percentage, and existing
        // payroll entries get a LeaveAllowance of '0'.
        var allowanceMigrations = new[]
        {
            // EmployeeAllowance columns for system-calculated allowances (non-taxable amount)
            "ALTER TABLE EmployeeAllowances ADD COLUMN IsAutoCalculated INTEGER NOT NULL DEFAULT 0",
            "ALTER TABLE EmployeeAllowances ADD COLUMN CalculationPercentage TEXT NOT NULL DEFAULT '0'",
            // PayrollEntry LeaveAllowance column
            "ALTER TABLE PayrollEntries ADD COLUMN LeaveAllowance TEXT NOT NULL DEFAULT '0'",
        };
        foreach (var sql in allowanceMigrations)
        {
            try { await context.Database.ExecuteSqlRawAsync(sql); }
            catch { }
        }

        // EmployeeDeduction table (user-managed deductions, not loans)
        try
        {
            // EmployeeId references Employees without ON DELETE CASCADE, unlike
            // PayrollEntryDetails; like the other tables, it is created only if missing.
            await context.Database.ExecuteSqlRawAsync(@"
                CREATE TABLE IF NOT EXISTS EmployeeDeductions (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    EmployeeId INTEGER NOT NULL,
                    DeductionType INTEGER NOT NULL DEFAULT 0,
                    Name TEXT NOT NULL DEFAULT '',
                    Amount TEXT NOT NULL DEFAULT '0',
                    IsPercentage INTEGER NOT NULL DEFAULT 0,
                    IsRecurring INTEGER NOT NULL DEFAULT 1,
                    EffectiveFrom TEXT,
                    EffectiveTo TEXT,
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                    UpdatedAt TEXT,
                    CreatedBy TEXT NOT NULL DEFAULT '',
                    UpdatedBy TEXT,
                    IsActive INTEGER NOT NULL DEFAULT 1,
                    FOREIGN KEY (EmployeeId) REFERENCES Employees(Id)
                )");
        }
        catch { }
    }

    /// <summary>
    /// Repairs payroll periods that have entries but show zeroed financial summaries.
    /// This handles edge cases where the process endpoint's SaveChangesAsync didn't persist changes.
    /// </summary>
    private static async Task RepairPayrollPeriodTotalsAsync(PayrollDbContext context)
    {
        // The try also covers the query, so a database that lacks these tables or columns leaves
        // the totals unchanged instead of stopping the startup sequence.
        try
        {
            // Selects periods past Draft whose TotalEmployees is still 0 but which do have
            // entries; Include loads those entries so the sums below run in memory over the loaded
            // rows.
            var periodsToRepair = await context.PayrollPeriods
                .Where(p => p.TotalEmployees == 0 && p.Status != Domain.Enums.PayrollStatus.Draft
                    && p.PayrollEntries.Any())
                .Include(p => p.PayrollEntries)
                .ToListAsync();

            foreach (var period in periodsToRepair)
            {
                // Each total is rebuilt from the entries; for example, three entries with gross
                // pay of 50,000, 60,000 and 70,000 give TotalEmployees 3 and TotalGrossPay
                // 180,000. Once saved, TotalEmployees is no longer 0, so the period is not picked
                // up again on the next start.
                period.TotalEmployees = period.PayrollEntries.Count;
                period.TotalGrossPay = period.PayrollEntries.Sum(e => e.GrossPay);
                period.TotalNetPay = period.PayrollEntries.Sum(e => e.NetPay);
                period.TotalPAYE = period.PayrollEntries.Sum(e => e.PAYE);
                period.TotalSHIF = period.PayrollEntries.Sum(e => e.SHIF);
                // The period's NSSF total sums each entry's TotalNSSF field.
                period.TotalNSSF = period.PayrollEntries.Sum(e => e.TotalNSSF);
                period.TotalHousingLevy = period.PayrollEntries.Sum(e => e.HousingLevy);
            }

            // Skips the database round trip when no period matched.
            if (periodsToRepair.Count > 0)
            {
                await context.SaveChangesAsync();
            }
        }
        catch
        {
            // Silently ignore — database may not have these tables yet
        }
    }

    /// <summary>Both HashPassword and VerifyPassword derive with this count.</summary>
    private const int Pbkdf2Iterations = 100_000;

    /// <summary>
    /// PBKDF2 with a random salt, stored as "salt:hash" in Base64.
    /// </summary>
    public static string HashPassword(string password)
    {
        // A fresh 16-byte salt per call means hashing the same password twice gives different
        // strings; both verify, because each string carries its own salt.
        var salt = RandomNumberGenerator.GetBytes(16);
        var bytes = Rfc2898DeriveBytes.Pbkdf2(password, salt, Pbkdf2Iterations, HashAlgorithmName.SHA256, 32);
        // Base64 never contains ':', so VerifyPassword can split on it. A 16-byte salt and a
        // 32-byte key encode to 24 and 44 characters, 69 in all with the separator.
        return $"{Convert.ToBase64String(salt)}:{Convert.ToBase64String(bytes)}";
    }

    /// <summary>
    /// Also reads hashes stored before salting: a single unsalted SHA-256 in Base64, with no ':'.
    /// </summary>
    public static bool VerifyPassword(string password, string hash)
    {
        // A value without exactly one ':' takes the older unsalted path; every string from
        // HashPassword has exactly one, so it takes the PBKDF2 path.
        var parts = hash.Split(':');
        if (parts.Length != 2)
            return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password))) == hash;
        // The stored key's length sets the derived length, so the two arrays always match in size.
        // A part that is not valid Base64 makes FromBase64String throw FormatException instead of
        // returning false.
        var expected = Convert.FromBase64String(parts[1]);
        // FixedTimeEquals takes the same time wherever the first differing byte is, so the time
        // taken does not show how much of the key matched.
        return CryptographicOperations.FixedTimeEquals(expected,
            Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[0]), Pbkdf2Iterations, HashAlgorithmName.SHA256, expected.Length));
    }

    /// <summary>
    /// Seeds default role-based access control permissions.
    /// Each role is granted access to specific features by default.
    /// </summary>
    private static async Task SeedRolePermissionsAsync(PayrollDbContext context)
    {
        // Runs only on an empty table, so permissions edited after the first start are never
        // overwritten or topped up, and a role added to the enum later gets no rows here.
        if (await context.RolePermissions.AnyAsync())
            return;

        var features = new[] { "Payroll", "Leave", "Loans", "Setup", "UserManagement", "BackupRestore" };

        // Roles missing from this map fall back to an empty list at GetValueOrDefault, so they get
        // a row for every feature with IsAllowed false.
        var defaults = new Dictionary<UserRole, string[]>
        {
            [UserRole.Administrator]           = features, // Full access to all features
            [UserRole.HRManager]       = new[] { "Payroll", "Leave", "Loans" },
            [UserRole.Accountant]      = new[] { "Leave", "Loans" },
            [UserRole.PayrollManager]  = new[] { "Payroll", "Loans" },
            [UserRole.Viewer]          = Array.Empty<string>(), // View only everything
        };

        // Rows are built for every enum role crossed with every feature, six rows per role; for
        // example, Accountant gets Leave and Loans allowed, and Payroll, Setup, UserManagement and
        // BackupRestore denied.
        foreach (var role in Enum.GetValues<UserRole>())
        {
            var allowedFeatures = defaults.GetValueOrDefault(role, Array.Empty<string>());
            foreach (var feature in features)
            {
                context.RolePermissions.Add(new RolePermission
                {
                    Role = role,
                    Feature = feature,
                    IsAllowed = allowedFeatures.Contains(feature),
                    CreatedBy = "System",
                });
            }
        }

        // One save covers all rows; the nested loops never repeat a role and feature pair, so the
        // unique index on those two columns is not violated.
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Each rate table is filled only when it is empty, so values users have edited survive
    /// restarts.
    /// </summary>
    private static async Task SeedStatutoryRatesAsync(PayrollDbContext context)
    {
        // Tax Table 2025/2026 (KRA Kenya Revenue Authority — Monthly rates)
        // Personal relief = KES 2,400/month ≈ KES 28,800/year
        // Band 1: 0 - 24,000           @ 10%
        // Band 2: 24,001 - 32,333      @ 25%
        // Band 3: 32,334 - 500,000     @ 30%
        // Band 4: 500,001 - 800,000    @ 32.5%
        // Band 5: Over 800,000         @ 35%
        var taxBand1Limit = 24000;
        // Adjacent bands share these limits, and each band's lower limit is the previous upper
        // limit plus one; for example, 30,000 lies between 24,001 and 32,333, so it falls in the
        // band with rate 25.
        var taxBand2Limit = 32333;
        var taxBand3Limit = 500000;
        var taxBand4Limit = 800000;

        if (!await context.TaxTables.AnyAsync())
        {
            var taxTable = new TaxTable
            {
                Year = 2025,
                Description = "2025/2026 PAYE Tax Bands (Monthly - Resident)",
                EffectiveFrom = new DateTime(2025, 1, 1),
            };
            taxTable.CreatedBy = "System";
            // The bands hang off the navigation property, so adding the table also inserts all
            // five bands and sets their TaxTableId on save; the last band's null UpperLimit leaves
            // it with no upper bound.
            taxTable.TaxBands = new List<TaxBand>
            {
                new() { LowerLimit = 0, UpperLimit = taxBand1Limit, Rate = 10 },
                new() { LowerLimit = taxBand1Limit + 1, UpperLimit = taxBand2Limit, Rate = 25 },
                new() { LowerLimit = taxBand2Limit + 1, UpperLimit = taxBand3Limit, Rate = 30 },
                new() { LowerLimit = taxBand3Limit + 1, UpperLimit = taxBand4Limit, Rate = 32.5m },
                new() { LowerLimit = taxBand4Limit + 1, UpperLimit = null, Rate = 35 },
            };
            // CreatedBy is set on each band here because the band initializers above leave it
            // unset.
            foreach (var tb in taxTable.TaxBands) tb.CreatedBy = "System";
            context.TaxTables.Add(taxTable);
        }

        // NSSF Rates 2025/2026 (Tier I limit: 8,000, Tier II limit: 108,000)
        if (!await context.NSSFRates.AnyAsync())
        {
            // Both tiers and both sides use the same value of 6, in the same percentage form as
            // the other rates; the two tier limits are amounts.
            context.NSSFRates.Add(new NSSFRate
            {
                TierILimit = 8000,
                TierIILimit = 108000,
                EmployeeRateTierI = 6,
                EmployeeRateTierII = 6,
                EmployerRateTierI = 6,
                EmployerRateTierII = 6,
                EffectiveFrom = new DateTime(2025, 1, 1),
                CreatedBy = "System"
            });
        }

        // SHIF Rates — 2.75% of gross
        // Replaced NHIF from 1 October 2024
        if (!await context.SHIFRates.AnyAsync())
        {
            context.SHIFRates.Add(new SHIFRate
            {
                EmployeeRate = 2.75m,
                EmployerRate = 2.75m,
                EffectiveFrom = new DateTime(2024, 10, 1),
                CreatedBy = "System"
            });
        }

        // Statutory Settings 2025/2026 (KRA Kenya Revenue Authority)
        // Personal relief = KES 2,400/month ≈ KES 28,800/year
        // Max pension = KES 20,000/month (employee contribution)
        if (!await context.StatutorySettings.AnyAsync())
        {
            // InsuranceReliefRate, HousingLevyRate and HousingLevyEmployerRate use the same
            // percentage form as the SHIF 2.75; the other fields are amounts.
            context.StatutorySettings.Add(new StatutorySettings
            {
                Year = 2025,
                PersonalRelief = 2400,
                InsuranceReliefRate = 15,
                InsuranceReliefMax = 5000,
                DisabilityExemptionLimit = 150000,
                HousingLevyRate = 1.5m,
                HousingLevyEmployerRate = 1.5m,
                MaxPensionContribution = 20000,
                MortgageInterestLimit = 25000,
                EffectiveFrom = new DateTime(2025, 1, 1),
                CreatedBy = "System"
            });
        }

        // Saved first, so clearing the tracker below for the holidays keeps these seeds.
        await context.SaveChangesAsync();

        // Public Holidays 2025/2026
        try
        {
            // AnyAsync throws if the PublicHolidays table is missing; the catch then clears every
            // tracked entity, which is why the statutory rows are saved just before this block.
            if (!await context.PublicHolidays.AnyAsync())
            {
                var holidays = new[]
                {
                    (1, 1, "New Year's Day"),
                    (5, 1, "Labour Day"),
                    (6, 1, "Madaraka Day"),
                    (10, 10, "Huduma Day"),
                    (10, 20, "Mashujaa Day"),
                    (12, 12, "Jamhuri Day"),
                    (12, 25, "Christmas Day"),
                    (12, 26, "Boxing Day"),
                };

                // Each tuple becomes a recurring holiday; Date is built in one fixed year, while
                // RecurringMonth and RecurringDay carry the tuple's month and day.
                foreach (var (month, day, name) in holidays)
                {
                    context.PublicHolidays.Add(new PublicHoliday
                    {
                        Date = new DateTime(2025, month, day),
                        Name = name,
                        IsRecurring = true,
                        RecurringMonth = month,
                        RecurringDay = day,
                        CreatedBy = "System"
                    });
                }
            }
        }
        catch
        {
            // Public holidays may not exist yet (migration pending) — safe to ignore
            context.ChangeTracker.Clear();
        }

        // Persists the holidays; after a failed lookup the tracker is empty, so this save writes
        // nothing.
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// If a legacy NHIF-named database is loaded, rename columns and table to SHIF so
    /// existing EF queries continue to work after the rename.
    /// </summary>
    private static async Task MigrateNhifToShifAsync(PayrollDbContext context)
    {
        // Check connection first (for FILE databases that don't exist yet)
        try
        {
            // Returning here for a missing file keeps these statements away from a database that
            // EnsureCreatedAsync will then build with the SHIF names already in place.
            if (!await context.Database.CanConnectAsync())
                return; // Database file doesn't exist yet, no migration needed
        }
        catch
        {
            return; // Can't connect, skip migration
        }

        // Each tuple is (table, old column, new column); the SQL below is built only from these
        // fixed names.
        var columnRenames = new[]
        {
            ("Companies", "NHIFNumber", "SHIFNumber"),
            ("Employees", "NHIFNumber", "SHIFNumber"),
            ("PayrollPeriods", "TotalNHIF", "TotalSHIF"),
            ("PayrollEntries", "NHIF", "SHIF"),
            ("PayrollEntries", "EmployerNHIF", "EmployerSHIF"),
        };

        foreach (var (table, oldCol, newCol) in columnRenames)
        {
            try
            {
                // Fails, and is skipped, when the old column is absent, as on a database that was
                // already renamed, so repeated runs leave the renamed columns as they are.
                await context.Database.ExecuteSqlRawAsync($"ALTER TABLE {table} RENAME COLUMN {oldCol} TO {newCol}");
            }
            catch
            {
                // Column may already be renamed or table doesn't use this column
            }
        }

        // Rename NHIFRates table to SHIFRates if it exists (legacy databases).
        // Use SQLite RENAME TABLE (preserves data), then drop the old table if rename didn't happen.
        bool renamedNhifTable = false;
        try
        {
            // Renaming keeps the legacy rows; SQLite refuses it if NHIFRates is missing or if
            // SHIFRates already exists.
            await context.Database.ExecuteSqlRawAsync("ALTER TABLE NHIFRates RENAME TO SHIFRates");
            renamedNhifTable = true;
        }
        catch
        {
            // Table may not exist — fine
        }

        // When the rename did not happen, any NHIFRates table that is left is dropped along with
        // its rows; DROP TABLE IF EXISTS does nothing when the table is absent.
        if (!renamedNhifTable)
        {
            // Drop the leftover NHIFRates table (SHIFRates already exists)
            try
            {
                await context.Database.ExecuteSqlRawAsync("DROP TABLE IF EXISTS NHIFRates");
            }
            catch
            {
                // Table doesn't exist — fine
            }
        }

        // Add AHLRelief column for affordable housing relief tracking.
        try
        {
            // Existing payroll entries get an AHLRelief of '0'; if PayrollEntries itself is
            // missing, the ALTER fails and is ignored.
            await context.Database.ExecuteSqlRawAsync("ALTER TABLE PayrollEntries ADD COLUMN AHLRelief TEXT NOT NULL DEFAULT '0'");
        }
        catch
        {
            // Column already exists — safe to ignore
        }
    }
}
