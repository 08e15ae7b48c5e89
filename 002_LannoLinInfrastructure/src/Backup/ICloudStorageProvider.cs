/*
 * Common shape of cloud backup backends: identity and readiness properties, plus upload and
 * download of encrypted files. Callers should check IsConfigured, because the implementations
 * throw when it is false.
 */
using LannoLin.Domain.Enums;

namespace LannoLin.Infrastructure.Backup;

public interface ICloudStorageProvider
{
    BackupProviderType ProviderType { get; }
    string DisplayName { get; }
    bool IsConfigured { get; }

    /// <summary>Uploads an already encrypted backup file.</summary>
    Task<string> UploadEncryptedBackupAsync(string localEncryptedFilePath, string remoteFileName, CancellationToken ct = default);
    Task DownloadBackupAsync(string remotePath, string destinationLocalPath, CancellationToken ct = default);
}
