using GalriNex.Application.Interfaces;
using Microsoft.Data.Sqlite;
using System.IO;
using System.Threading.Tasks;

namespace GalriNex.Infrastructure.Services;

/// <summary>
/// Backs up and restores the database file by copying it together with any -wal and -shm side
/// files.
/// </summary>
public class BackupService : IBackupService
{
    private readonly string _dbPath;

    public BackupService(string dbPath)
    {
        _dbPath = dbPath;
    }

    public string GetDatabasePath() => _dbPath;

    public async Task<string> BackupDatabaseAsync(string destinationPath)
    {
        if (!File.Exists(_dbPath))
            throw new InvalidOperationException("Database file not found.");

        // Timestamp to the second, e.g. galriNex_Backup_20240101_093000.db; a second backup in the
        // same second overwrites the first.
        string fileName = $"galriNex_Backup_{DateTime.Now:yyyyMMdd_HHmmss}.db";
        string backupFilePath = Path.Combine(destinationPath, fileName);

        if (!Directory.Exists(destinationPath))
            Directory.CreateDirectory(destinationPath);

        // Copies the main file before the side files, so a backup consists of up to three files
        // sharing one base name.
        await Task.Run(() => File.Copy(_dbPath, backupFilePath, true));
        
        // Also copy WAL/SHM if they exist to ensure consistency
        string walPath = _dbPath + "-wal";
        string shmPath = _dbPath + "-shm";
        
        if (File.Exists(walPath))
             await Task.Run(() => File.Copy(walPath, backupFilePath + "-wal", true));

        if (File.Exists(shmPath))
             await Task.Run(() => File.Copy(shmPath, backupFilePath + "-shm", true));

        return backupFilePath;
    }

    public async Task RestoreDatabaseAsync(string backupFilePath)
    {
        if (!File.Exists(backupFilePath))
            throw new InvalidOperationException("Backup file not found.");

        // Pooled connections are closed first: each writes its -wal into the database file as it
        // closes, which after the copy would put the replaced data back into the restored file.
        SqliteConnection.ClearAllPools();

        // We overwrite the main database file
        await Task.Run(() => File.Copy(backupFilePath, _dbPath, true));
        
        string walBackup = backupFilePath + "-wal";
        string shmBackup = backupFilePath + "-shm";
        string walPath = _dbPath + "-wal";
        string shmPath = _dbPath + "-shm";

         // A side file left from the current database but absent from the backup is deleted,
         // otherwise it would be applied to the restored file.
         if (File.Exists(walBackup))
            await Task.Run(() => File.Copy(walBackup, walPath, true));
         else if (File.Exists(walPath))
            File.Delete(walPath);

        if (File.Exists(shmBackup))
             await Task.Run(() => File.Copy(shmBackup, shmPath, true));
        else if (File.Exists(shmPath))
             File.Delete(shmPath);
    }
}
