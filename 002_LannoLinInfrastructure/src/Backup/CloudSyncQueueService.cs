/*
 * Uploads encrypted local backups still marked "PendingUpload" to one cloud provider, oldest
 * first, and writes the remote id, provider and "Uploaded" status back onto each BackupHistory
 * row. A failed item keeps its status and stores the error message, so a later call retries it.
 * All row changes are saved together at the end, and the count of successful uploads is returned.
 */
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Interfaces;
using LannoLin.Domain.Entities;

namespace LannoLin.Infrastructure.Backup;

public sealed class CloudSyncQueueService : ICloudSyncQueueService
{
    private readonly IEllaVanDbContext _db;
    public CloudSyncQueueService(IEllaVanDbContext db) => _db = db;

    public async Task<int> ProcessPendingUploadsAsync(ICloudStorageProvider provider, CancellationToken ct = default)
    {
        // An unconfigured provider returns 0 without querying or changing any rows.
        if (!provider.IsConfigured) return 0;

        var pending = await _db.BackupHistories
            .Where(b => b.Status == "PendingUpload" && b.IsEncrypted && b.LocalPath != null)
            .OrderBy(b => b.BackupDateUtc)
            .ToListAsync(ct);

        int uploaded = 0;
        foreach (var item in pending)
        {
            // A row whose local file is gone is skipped untouched, so it stays pending and is not
            // counted.
            if (!File.Exists(item.LocalPath)) continue;

            try
            {
                var remoteId = await provider.UploadEncryptedBackupAsync(item.LocalPath!, item.FileName, ct);
                item.RemotePath = remoteId;
                item.ProviderType = provider.ProviderType;
                item.Status = "Uploaded";
                item.ErrorMessage = null;
                uploaded++;
            }
            catch (Exception ex)
            {
                item.ErrorMessage = ex.Message;
                // leave status as PendingUpload to retry later
            }
        }

        // One save covers the whole batch.
        await _db.SaveChangesAsync(ct);
        return uploaded;
    }
}
