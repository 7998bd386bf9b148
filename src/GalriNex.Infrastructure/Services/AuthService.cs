/*
 * Manages application user accounts in the AppUsers table: sign-in with lockout, creation,
 * password changes and lock state. Hashing and checking are left to DbSeeder.HashPassword and
 * DbSeeder.VerifyPassword, so stored hashes must come from that pair. Each changing method loads
 * or receives a user, edits the tracked entity and saves through the shared context. Lookups by id
 * throw InvalidOperationException when no user is found.
 */
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace GalriNex.Infrastructure.Services;

public class AuthService : IAuthService
{
    private readonly PayrollDbContext _context;

    public AuthService(PayrollDbContext context)
    {
        _context = context;
    }

    public async Task<AppUser?> AuthenticateAsync(string username, string password)
    {
        var user = await _context.AppUsers
            .FirstOrDefaultAsync(u => u.Username.ToLower() == username.ToLower() && u.IsActive);

        if (user == null) return null;

        // A locked account throws before the password is checked, so even a correct password
        // cannot clear the lock.
        if (user.IsLocked)
            throw new InvalidOperationException("Account is locked. Contact your administrator.");

        if (!DbSeeder.VerifyPassword(password, user.PasswordHash))
        {
            user.FailedLoginAttempts++;
            // The fifth consecutive wrong password locks the account: a count of 4 becomes 5 and
            // sets IsLocked. A successful login, ResetPasswordAsync or UnlockUserAsync sets the
            // count back to 0.
            if (user.FailedLoginAttempts >= 5)
                user.IsLocked = true;
            await _context.SaveChangesAsync();
            return null;
        }

        // Successful login
        user.FailedLoginAttempts = 0;
        user.LastLogin = DateTime.Now;
        await _context.SaveChangesAsync();

        return user;
    }

    public async Task<AppUser> CreateUserAsync(AppUser user, string password)
    {
        // This duplicate check ignores case, matching how AuthenticateAsync looks users up.
        if (await _context.AppUsers.AnyAsync(u => u.Username.ToLower() == user.Username.ToLower()))
            throw new InvalidOperationException($"Username '{user.Username}' already exists.");

        user.PasswordHash = DbSeeder.HashPassword(password);
        user.CreatedBy = "System";
        
        _context.AppUsers.Add(user);
        await _context.SaveChangesAsync();
        return user;
    }

    public async Task<AppUser> UpdateUserAsync(AppUser user)
    {
        user.UpdatedAt = DateTime.Now;
        // Update marks the whole entity as modified, so every property of the passed user is
        // written as supplied, PasswordHash included.
        _context.AppUsers.Update(user);
        await _context.SaveChangesAsync();
        return user;
    }

    public async Task ChangePasswordAsync(int userId, string currentPassword, string newPassword)
    {
        var user = await _context.AppUsers.FindAsync(userId) ?? throw new InvalidOperationException("User not found.");
        if (!DbSeeder.VerifyPassword(currentPassword, user.PasswordHash))
            throw new InvalidOperationException("Current password is incorrect.");

        user.PasswordHash = DbSeeder.HashPassword(newPassword);
        user.UpdatedAt = DateTime.Now;
        await _context.SaveChangesAsync();
    }

    public async Task ResetPasswordAsync(int userId, string newPassword)
    {
        var user = await _context.AppUsers.FindAsync(userId) ?? throw new InvalidOperationException("User not found.");

        user.PasswordHash = DbSeeder.HashPassword(newPassword);
        // Unlike ChangePasswordAsync, this needs no current password, and it also clears the lock
        // and the failure count.
        user.FailedLoginAttempts = 0;
        user.IsLocked = false;
        user.UpdatedAt = DateTime.Now;
        await _context.SaveChangesAsync();
    }

    public async Task<IEnumerable<AppUser>> GetAllUsersAsync()
    {
        return await _context.AppUsers
            .OrderBy(u => u.Username)
            .ToListAsync();
    }

    public async Task<AppUser?> GetUserAsync(int userId)
    {
        return await _context.AppUsers.FindAsync(userId);
    }

    public async Task LockUserAsync(int userId)
    {
        var user = await _context.AppUsers.FindAsync(userId) ?? throw new InvalidOperationException("User not found.");
        user.IsLocked = true;
        await _context.SaveChangesAsync();
    }

    public async Task UnlockUserAsync(int userId)
    {
        var user = await _context.AppUsers.FindAsync(userId) ?? throw new InvalidOperationException("User not found.");
        user.IsLocked = false;
        user.FailedLoginAttempts = 0;
        await _context.SaveChangesAsync();
    }

    public async Task DeactivateUserAsync(int userId)
    {
        var user = await _context.AppUsers.FindAsync(userId) ?? throw new InvalidOperationException("User not found.");
        user.IsActive = false;
        // Deactivation also locks the account, so setting IsActive back alone would still leave
        // sign-in blocked.
        user.IsLocked = true;
        user.UpdatedAt = DateTime.Now;
        await _context.SaveChangesAsync();
    }
}
