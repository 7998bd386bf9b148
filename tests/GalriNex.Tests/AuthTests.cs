/*
 * Drives the authentication, permission and audit services against a freshly seeded database,
 * repeating the steps the login, user-management and main-window view models take. Reads go back
 * to the database without tracking, to see what was saved. The tests cover lockout after five
 * failures, case-insensitive usernames, salted and older unsalted hashes, deactivation, reset and
 * role changes. They also cover default and edited permissions and the audit date window.
 */
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;
using GalriNex.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace GalriNex.Tests;

public class AuthTests
{
    /// <summary>
    /// The exact message AuthenticateAsync throws for a locked account; the tests compare it
    /// character for character.
    /// </summary>
    private const string Locked = "Account is locked. Contact your administrator.";

    /// <summary>LoginViewModel.Login after its blank-field check: authenticate, then audit the login.</summary>
    private static async Task<AppUser?> SignInAsync(SeededDb db, string username, string password)
    {
        // A wrong password or an inactive user gives null. A locked account throws instead, and
        // that exception reaches the caller.
        var user = await db.Get<IAuthService>().AuthenticateAsync(username, password);
        if (user != null)
            await db.Get<IAuditService>().LogAsync(user.Username, AuditAction.Login, "AppUser", user.Id,
                $"User '{user.Username}' logged in.");
        return user;
    }

    /// <summary>UserManagementViewModel.CreateUser with the form's default role.</summary>
    private static Task<AppUser> CreateUserAsync(SeededDb db, string username, string password = "pass123",
        UserRole role = UserRole.Cashier) =>
        db.Get<IAuthService>().CreateUserAsync(
            new AppUser { Username = username, FullName = "Wanjiku Mwangi", Email = "", Role = role, IsActive = true }, password);

    /// <summary>MainViewModel.ApplyRolePermissionsAsync: the six CanAccess flags for a role.</summary>
    private static async Task<bool[]> GatesAsync(SeededDb db, UserRole role)
    {
        var perms = (await db.Get<IRolePermissionService>().GetPermissionsForRoleAsync(role)).ToList();
        // Administrator gets true for all six gates whatever its rows say. For other roles, a
        // missing row counts as false.
        return new[] { "Payroll", "Leave", "Loans", "Setup", "UserManagement", "BackupRestore" }
            .Select(f => role == UserRole.Administrator || (perms.FirstOrDefault(p => p.Feature == f)?.IsAllowed ?? false))
            .ToArray();
    }

    /// <summary>
    /// AsNoTracking builds a fresh object from the database, so the asserts see what was saved, not
    /// an entity the service changed in memory.
    /// </summary>
    private static AppUser Stored(SeededDb db, int id) => db.Db.AppUsers.AsNoTracking().Single(u => u.Id == id);

    [Fact]
    public async Task Admin_sign_in_resets_the_failure_count()
    {
        using var db = await SeededDb.CreateAsync();
        Assert.Null(await SignInAsync(db, "admin", "nope"));
        // Single() holds because the seeded database has only the admin user; one wrong password
        // stores a count of 1.
        Assert.Equal(1, db.Db.AppUsers.AsNoTracking().Single().FailedLoginAttempts);

        // Upper case still finds the user, so the username match ignores case.
        var admin = await SignInAsync(db, "ADMIN", "admin123");

        Assert.NotNull(admin);
        var stored = Stored(db, admin!.Id);
        Assert.Equal(0, stored.FailedLoginAttempts);
        Assert.NotNull(stored.LastLogin);
    }

    [Fact]
    public async Task Fifth_failure_in_a_row_locks_then_sign_in_throws_until_unlocked()
    {
        using var db = await SeededDb.CreateAsync();
        var auth = db.Get<IAuthService>();
        // Four failures leave the account open with a count of 4.
        for (var i = 1; i <= 4; i++)
            Assert.Null(await auth.AuthenticateAsync("admin", "wrong" + i));
        var admin = db.Db.AppUsers.AsNoTracking().Single();
        Assert.Equal((4, false), (admin.FailedLoginAttempts, admin.IsLocked));

        // The fifth failure both stores 5 and sets the lock.
        Assert.Null(await auth.AuthenticateAsync("admin", "wrong5"));
        Assert.Equal((5, true), (Stored(db, admin.Id).FailedLoginAttempts, Stored(db, admin.Id).IsLocked));

        // Once the account is locked, even the right password throws rather than returning null.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => auth.AuthenticateAsync("admin", "admin123"));
        Assert.Equal(Locked, ex.Message);

        // Unlocking resets the count to 0, so the account needs five fresh failures to lock again.
        await auth.UnlockUserAsync(admin.Id);
        Assert.Equal(0, Stored(db, admin.Id).FailedLoginAttempts);
        Assert.NotNull(await SignInAsync(db, "admin", "admin123"));
    }

    [Fact]
    public async Task Created_user_signs_in_and_a_username_existing_in_any_case_is_refused()
    {
        using var db = await SeededDb.CreateAsync();
        var clerk = await CreateUserAsync(db, "Clerk1");

        // A lower-case sign-in matches the user created as Clerk1.
        var signedIn = await SignInAsync(db, "clerk1", "pass123");
        Assert.Equal((clerk.Id, UserRole.Cashier, "Wanjiku Mwangi"), (signedIn!.Id, signedIn.Role, signedIn.FullName));
        Assert.True(DbSeeder.VerifyPassword("pass123", Stored(db, clerk.Id).PasswordHash));

        // The duplicate check ignores case and throws before anything is saved.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => CreateUserAsync(db, "cLERK1"));
        Assert.Equal("Username 'cLERK1' already exists.", ex.Message);
        await db.Get<IAuthService>().DeactivateUserAsync(clerk.Id);
        // A deactivated user still holds the name, so it stays taken.
        await Assert.ThrowsAsync<InvalidOperationException>(() => CreateUserAsync(db, "CLERK1"));
        // Only the seeded admin and clerk1 exist; neither refused create added a row.
        Assert.Equal(2, db.Db.AppUsers.AsNoTracking().Count());
    }

    [Fact]
    public async Task A_user_created_without_a_role_is_a_viewer_with_no_features()
    {
        using var db = await SeededDb.CreateAsync();
        await db.Get<IAuthService>().CreateUserAsync(new AppUser { Username = "norole", FullName = "Wanjiku Mwangi" }, "pass123");

        var user = (await SignInAsync(db, "norole", "pass123"))!;
        Assert.Equal(UserRole.Viewer, user.Role);
        // Viewer has no allowed rows, so all six gates are closed.
        Assert.All(await GatesAsync(db, user.Role), Assert.False);
    }

    [Fact]
    public async Task Same_password_is_stored_salted_apart_and_an_unsalted_stored_hash_still_signs_in()
    {
        using var db = await SeededDb.CreateAsync();
        var one = await CreateUserAsync(db, "clerk1");
        var two = await CreateUserAsync(db, "clerk2");
        // The same password gives different stored hashes, because each hash carries its own salt.
        Assert.NotEqual(Stored(db, one.Id).PasswordHash, Stored(db, two.Id).PasswordHash);
        Assert.NotNull(await SignInAsync(db, "clerk2", "pass123"));

        // A database written before salting holds Base64 SHA-256 of the password.
        one.PasswordHash = Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData("pass123"u8.ToArray()));
        await db.Db.SaveChangesAsync();
        // The older hash format still verifies, and a one-character change in the password still
        // fails against it.
        Assert.NotNull(await SignInAsync(db, "clerk1", "pass123"));
        Assert.Null(await SignInAsync(db, "clerk1", "pass124"));
    }

    [Fact]
    public async Task Lock_and_unlock_a_user_from_the_list()
    {
        using var db = await SeededDb.CreateAsync();
        var auth = db.Get<IAuthService>();
        await CreateUserAsync(db, "clerk1");
        // Picks the user from GetAllUsersAsync, so the lock acts on the id from that list.
        var selected = (await auth.GetAllUsersAsync()).Single(u => u.Username == "clerk1");

        await auth.LockUserAsync(selected.Id);
        Assert.True(Stored(db, selected.Id).IsLocked);

        await auth.UnlockUserAsync(selected.Id);
        Assert.NotNull(await auth.AuthenticateAsync("clerk1", "pass123"));
    }

    [Fact]
    public async Task Deactivated_user_is_not_found_at_sign_in_even_with_the_right_password()
    {
        using var db = await SeededDb.CreateAsync();
        var auth = db.Get<IAuthService>();
        var clerk = await CreateUserAsync(db, "clerk1");

        await auth.DeactivateUserAsync(clerk.Id);

        // An inactive user is treated as not found: the call returns null rather than throwing the
        // locked exception, even though deactivation also locks the account.
        Assert.Null(await auth.AuthenticateAsync("clerk1", "pass123"));
        var stored = Stored(db, clerk.Id);
        // Deactivating clears IsActive and sets the lock, and the refused sign-in did not count as
        // a failure.
        Assert.Equal((false, true, 0), (stored.IsActive, stored.IsLocked, stored.FailedLoginAttempts));
    }

    [Fact]
    public async Task Password_reset_replaces_the_password_and_clears_the_lockout()
    {
        using var db = await SeededDb.CreateAsync();
        var auth = db.Get<IAuthService>();
        var clerk = await CreateUserAsync(db, "clerk1");
        for (var i = 0; i < 5; i++) await auth.AuthenticateAsync("clerk1", "bad");
        Assert.True(Stored(db, clerk.Id).IsLocked);

        await auth.ResetPasswordAsync(clerk.Id, "fresh456");

        // Reset unlocks the account and zeroes the count; after it, only the new password works.
        Assert.Equal((0, false), (Stored(db, clerk.Id).FailedLoginAttempts, Stored(db, clerk.Id).IsLocked));
        Assert.Null(await auth.AuthenticateAsync("clerk1", "pass123"));
        Assert.NotNull(await auth.AuthenticateAsync("clerk1", "fresh456"));
    }

    [Fact]
    public async Task Changed_role_is_stored_and_keeps_the_password()
    {
        using var db = await SeededDb.CreateAsync();
        var auth = db.Get<IAuthService>();
        var clerk = await CreateUserAsync(db, "clerk1");
        var selected = (await auth.GetAllUsersAsync()).Single(u => u.Id == clerk.Id);

        // The role is changed on the object read from the list, and the whole object is passed
        // back to UpdateUserAsync.
        selected.Role = UserRole.HRManager;
        await auth.UpdateUserAsync(selected);

        Assert.Equal(UserRole.HRManager, Stored(db, clerk.Id).Role);
        // Sign-in with the original password still works and returns the new role, so the update
        // left the hash alone.
        Assert.Equal(UserRole.HRManager, (await auth.AuthenticateAsync("clerk1", "pass123"))!.Role);
    }

    [Fact]
    public async Task Seeded_permissions_have_a_row_per_role_and_feature_with_the_stated_defaults()
    {
        using var db = await SeededDb.CreateAsync();
        var service = db.Get<IRolePermissionService>();
        // The seeded database already has these rows; running EnsureDefaultPermissionsAsync again
        // adds no duplicates, as the count of 36 shows.
        await service.EnsureDefaultPermissionsAsync();

        var all = (await service.GetAllPermissionsAsync()).ToList();

        Assert.Equal(6 * 6, all.Count);
        // Features are joined in the order the service returns them. The expected strings are
        // alphabetical, so that order is part of what is tested.
        string Allowed(UserRole r) => string.Join(",", all.Where(p => p.Role == r && p.IsAllowed).Select(p => p.Feature));
        Assert.Equal("BackupRestore,Leave,Loans,Payroll,Setup,UserManagement", Allowed(UserRole.Administrator));
        Assert.Equal("Loans,Payroll", Allowed(UserRole.PayrollManager));
        Assert.Equal("Leave,Loans,Payroll", Allowed(UserRole.HRManager));
        Assert.Equal("Leave,Loans", Allowed(UserRole.Accountant));
        Assert.Equal("", Allowed(UserRole.Viewer));
        Assert.Equal("", Allowed(UserRole.Cashier));
        Assert.All(Enum.GetValues<UserRole>(), r => Assert.Equal(6, all.Count(p => p.Role == r)));
    }

    [Fact]
    public async Task Saved_permission_edits_update_the_rows_and_the_main_window_gating()
    {
        using var db = await SeededDb.CreateAsync();
        var service = db.Get<IRolePermissionService>();
        Assert.All(await GatesAsync(db, UserRole.Viewer), Assert.False);
        Assert.Equal(new[] { true, true, true, false, false, false }, await GatesAsync(db, UserRole.HRManager));

        // The editor's copies, edited, then turned back into rows as SavePermissions does.
        var items = (await service.GetAllPermissionsAsync())
            .Select(p => new RolePermission { Id = p.Id, Role = p.Role, Feature = p.Feature, IsAllowed = p.IsAllowed }).ToList();
        items.Single(p => p.Role == UserRole.Viewer && p.Feature == "Leave").IsAllowed = true;
        items.Single(p => p.Role == UserRole.HRManager && p.Feature == "Payroll").IsAllowed = false;
        // New objects are passed with the existing Ids. The count of 36 afterwards shows the
        // service updated those rows instead of adding new ones.
        await service.SavePermissionsAsync(items.Select(pi => new RolePermission
            { Id = pi.Id, Role = pi.Role, Feature = pi.Feature, IsAllowed = pi.IsAllowed }));

        Assert.Equal(36, db.Db.RolePermissions.AsNoTracking().Count());
        // Viewer gains Leave and HRManager loses Payroll; no other flag moves.
        Assert.Equal(new[] { false, true, false, false, false, false }, await GatesAsync(db, UserRole.Viewer));
        Assert.Equal(new[] { false, true, true, false, false, false }, await GatesAsync(db, UserRole.HRManager));
        Assert.NotNull(db.Db.RolePermissions.AsNoTracking()
            .Single(p => p.Role == UserRole.Viewer && p.Feature == "Leave").UpdatedAt);
    }

    [Fact]
    public async Task Audit_trail_returns_the_jobs_entries_in_the_views_window_newest_first()
    {
        using var db = await SeededDb.CreateAsync();
        var audit = db.Get<IAuditService>();
        var admin = await SignInAsync(db, "admin", "admin123");
        // The logout is logged under a different user name than the login, which the second assert
        // uses to check the order.
        await audit.LogAsync("System Administrator", AuditAction.Logout, "AppUser", admin!.Id, "User 'admin' logged out.");
        // One row falls a day before the window starts and one a minute past its end; both must be
        // left out.
        db.Db.AuditTrails.AddRange(
            new AuditTrail { UserName = "old", Action = AuditAction.Create, EntityType = "X", CreatedAt = DateTime.Today.AddDays(-31) },
            new AuditTrail { UserName = "late", Action = AuditAction.Create, EntityType = "X", CreatedAt = DateTime.Today.AddDays(1).AddMinutes(1) });
        await db.Db.SaveChangesAsync();

        // UserManagementViewModel.LoadAuditTrail with its default dates: from 30 days ago to the day after today.
        var trails = (await audit.GetAuditTrailAsync(from: DateTime.Today.AddDays(-30), to: DateTime.Today.AddDays(1))).ToList();

        // Newest first: the logout, logged after the login, comes first, and the two rows outside
        // the window are absent.
        Assert.Equal(new[] { AuditAction.Logout, AuditAction.Login }, trails.Select(a => a.Action));
        Assert.Equal(new[] { "System Administrator", "admin" }, trails.Select(a => a.UserName));
    }
}
