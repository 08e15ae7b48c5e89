/*
 * Contract for pruning local backups by a retention period in days and for protecting OAuth
 * tokens.
 */
namespace LannoLin.Infrastructure.Backup;

public interface IBackupRetentionService
{
    Task<int> EnforceLocalRetentionAsync(int retainDays, CancellationToken ct = default);
    byte[] ProtectOAuthToken(string plainToken);
    string UnprotectOAuthToken(byte[] protectedBytes);
}
