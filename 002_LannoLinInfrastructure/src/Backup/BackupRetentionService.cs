using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Interfaces;
using LannoLin.Domain.Enums;

namespace LannoLin.Infrastructure.Backup;

/// <summary>
/// Retention sweep for local backup files, plus DPAPI protection for OAuth refresh tokens
/// stored at rest.
/// </summary>
public sealed class BackupRetentionService : IBackupRetentionService
{
    private readonly IEllaVanDbContext _db;

    public BackupRetentionService(IEllaVanDbContext db) => _db = db;

    public async Task<int> EnforceLocalRetentionAsync(int retainDays, CancellationToken ct = default)
    {
        // A retention of 0 (or less) means "keep everything, forever" — never purge.
        if (retainDays <= 0) return 0;
        var cutoff = DateTime.UtcNow.AddDays(-retainDays);
        var expired = await _db.BackupHistories.Where(b => b.ProviderType == BackupProviderType.Local
                                                           && b.BackupDateUtc < cutoff).ToListAsync(ct);
        var deleted = 0;
        foreach (var h in expired)
        {
            if (!string.IsNullOrWhiteSpace(h.LocalPath) && File.Exists(h.LocalPath))
            {
                // Status changes only after a successful delete, so a locked file is retried on
                // the next sweep.
                try { File.Delete(h.LocalPath); h.Status = "ExpiredAndPurged"; deleted++; }
                catch { /* file locked/missing — retry next cycle */ }
            }
        }
        // Saved once after the loop, so a cancellation mid-loop records no status changes.
        await _db.SaveChangesAsync(ct);
        return deleted;
    }

    public byte[] ProtectOAuthToken(string plainToken)
    {
        var bytes = Encoding.UTF8.GetBytes(plainToken);
        // CurrentUser scope means only the same Windows user can unprotect; another user or PC
        // cannot read the token.
        return OperatingSystem.IsWindows()
            ? ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser)
            : bytes; // non-Windows: stored as plain UTF-8 bytes
    }

    public string UnprotectOAuthToken(byte[] protectedBytes)
    {
        var bytes = OperatingSystem.IsWindows()
            ? ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser)
            : protectedBytes;
        return Encoding.UTF8.GetString(bytes);
    }
}
