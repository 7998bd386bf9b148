using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;

namespace GalriNex.Application.Interfaces;

/// <summary>
/// Authentication and user management service.
/// </summary>
public interface IAuthService
{
    /// <summary>
    /// Authenticates a user by username and password.
    /// Returns the authenticated user or null if credentials are invalid.
    /// Handles failed attempt tracking and account lockout.
    /// </summary>
    Task<AppUser?> AuthenticateAsync(string username, string password);

    /// <summary>Creates a new user with a hashed password.</summary>
    Task<AppUser> CreateUserAsync(AppUser user, string password);

    /// <summary>Updates an existing user's profile.</summary>
    Task<AppUser> UpdateUserAsync(AppUser user);

    /// <summary>Changes a user's password (requires current password).</summary>
    Task ChangePasswordAsync(int userId, string currentPassword, string newPassword);

    /// <summary>Resets a user's password without requiring the current password (admin action).</summary>
    Task ResetPasswordAsync(int userId, string newPassword);

    /// <summary>Retrieves all users.</summary>
    Task<IEnumerable<AppUser>> GetAllUsersAsync();

    /// <summary>Retrieves a user by ID.</summary>
    Task<AppUser?> GetUserAsync(int userId);

    /// <summary>Locks a user account.</summary>
    Task LockUserAsync(int userId);

    /// <summary>Unlocks a user account and resets failed attempt count.</summary>
    Task UnlockUserAsync(int userId);

    /// <summary>Deactivates a user account (soft delete).</summary>
    Task DeactivateUserAsync(int userId);
}
