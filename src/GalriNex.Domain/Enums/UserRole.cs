namespace GalriNex.Domain.Enums;

/// <summary>
/// Administrator is zero; a new AppUser starts as Viewer, so a user given no role gets no features.
/// </summary>
public enum UserRole
{
    Administrator = 0,
    PayrollManager = 1,
    HRManager = 2,
    Accountant = 3,
    Viewer = 4,
    Cashier = 5
}
