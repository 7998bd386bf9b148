namespace GalriNex.Application.Interfaces;

/// <summary>
/// Database backup and restore service.
/// </summary>
public interface IBackupService
{
    /// <summary>Backs up the database to the specified path. Returns the backup file path.</summary>
    Task<string> BackupDatabaseAsync(string destinationPath);

    /// <summary>Restores the database from the specified backup file.</summary>
    Task RestoreDatabaseAsync(string backupFilePath);

    /// <summary>Returns the database path.</summary>
    string GetDatabasePath();
}
