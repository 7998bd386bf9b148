/*
 * A sign-in account: the stored password hash, a role that defaults to Viewer, and the failure
 * count and lock flag that the lockout rules read.
 */
using GalriNex.Domain.Enums;

namespace GalriNex.Domain.Entities;

public class AppUser : BaseEntity
{
    public string Username { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string? Email { get; set; }
    public UserRole Role { get; set; } = UserRole.Viewer;
    public int FailedLoginAttempts { get; set; }
    public bool IsLocked { get; set; }
    public DateTime? LastLogin { get; set; }
}
