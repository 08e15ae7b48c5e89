/*
 * Contracts for creating, restoring and listing passphrase-encrypted local backups, plus a queue
 * processor that pushes pending uploads through a cloud provider.
 */
using LannoLin.Domain.Entities;

namespace LannoLin.Infrastructure.Backup;

public interface IBackupService
{
    Task<BackupHistory> CreateLocalEncryptedBackupAsync(string activeDbPath, string backupDirectory, string recoveryPassphrase, Guid? businessId = null, CancellationToken ct = default);
    Task RestoreLocalEncryptedBackupAsync(string encryptedBackupPath, string activeDbPath, string recoveryPassphrase, CancellationToken ct = default);
    Task<IReadOnlyList<BackupHistory>> GetBackupHistoryAsync(CancellationToken ct = default);
}

/// <summary>Processes pending cloud uploads of encrypted backups.</summary>
public interface ICloudSyncQueueService
{
    /// <summary>
    /// The provider is passed per call, so one queue can be drained to any backend implementing
    /// ICloudStorageProvider.
    /// </summary>
    Task<int> ProcessPendingUploadsAsync(ICloudStorageProvider provider, CancellationToken ct = default);
}
