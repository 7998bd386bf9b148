namespace GalriNex.Domain.Enums;

/// <summary>
/// Administrator is zero, so an unset role defaults to Administrator; assign roles explicitly.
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
