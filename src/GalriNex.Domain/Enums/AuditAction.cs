/*
 * Enumerates audited actions with fixed integer values, covering edits, payroll steps, sessions,
 * output and backups.
 */
namespace GalriNex.Domain.Enums;

public enum AuditAction
{
    Create = 0,
    Update = 1,
    Delete = 2,
    Process = 3,
    Approve = 4,
    Reverse = 5,
    Login = 6,
    Logout = 7,
    Export = 8,
    Print = 9,
    Cancel = 10,
    BackupCreated = 11
}
