/*
 * Creates and restores passphrase-protected backups of a SQLite database. Creation takes an online
 * snapshot into a temp file, zips it, and encrypts the zip with AES-256-GCM under a PBKDF2-SHA256
 * key. It then writes a fixed envelope (header, salt, nonce, tag, ciphertext), hashes that file
 * and adds a BackupHistory row. Restore parses the same envelope, authenticates and decrypts it,
 * and extracts and integrity-checks the database. It copies the current database aside before
 * overwriting it in place. Temp files from both paths are removed in finally blocks.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Interfaces;
using LannoLin.Domain.Entities;

namespace LannoLin.Infrastructure.Backup;

public sealed class EncryptedBackupService : IBackupService
{
    // Strict AES-256-GCM Envelope Configuration
    private static readonly byte[] MagicHeader = "RSBNX1"u8.ToArray();
    /// <summary>
    /// The envelope prefix is MagicHeader.Length + 16 + 12 + 16 bytes, and the ciphertext follows
    /// it.
    /// </summary>
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    /// <summary>
    /// 16 bytes matches AesGcm.TagByteSizes.MaxSize, which both the encryptor and the decryptor are
    /// built with.
    /// </summary>
    private const int TagSize = 16;
    private const int KeySize = 32; // AES-256
    /// <summary>
    /// Creation and restore must use the same count and hash, or existing backups derive a
    /// different key and fail to decrypt.
    /// </summary>
    private const int Iterations = 100_000; // PBKDF2

    private readonly IEllaVanDbContext _db;

    public EncryptedBackupService(IEllaVanDbContext db) => _db = db;

    public async Task<BackupHistory> CreateLocalEncryptedBackupAsync(
        string activeDbPath, string backupDirectory, string recoveryPassphrase,
        Guid? businessId = null, CancellationToken ct = default)
    {
        // Null, whitespace-only, or shorter than 8 characters is rejected; "abcd1234" (length 8)
        // passes.
        if (string.IsNullOrWhiteSpace(recoveryPassphrase) || recoveryPassphrase.Length < 8)
            throw new LannoLin.Domain.Common.DomainException("BKP_WEAK_KEY", "Recovery passphrase must be at least 8 characters.");

        Directory.CreateDirectory(backupDirectory);

        // Temp files get unique names, as backups of other databases may run at once; the backup
        // is named by the second, so two backups in the same second overwrite the same final file.
        var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
        // Only the final file lives in backupDirectory; the zip reuses the snapshot's GUID name
        // with a .zip extension.
        var tempSnapshot = Path.Combine(Path.GetTempPath(), $"lannolin_snap_{Guid.NewGuid():N}.db");
        var tempZip = Path.ChangeExtension(tempSnapshot, ".zip");
        var finalEncName = $"LannoLin_Backup_{timestamp}.rsbkp";
        var finalEncPath = Path.Combine(backupDirectory, finalEncName);

        try
        {
            // 1. Online Snapshot via SqliteConnection.BackupDatabase
            await Task.Run(() =>
            {
                // Pooling=False makes dispose close the file handle, so the finally block can
                // delete the temp snapshot.
                using var sourceConn = new SqliteConnection($"Data Source={activeDbPath};Mode=ReadOnly;Pooling=False;");
                using var destConn = new SqliteConnection($"Data Source={tempSnapshot};Pooling=False;");
                sourceConn.Open();
                destConn.Open();
                // The SQLite backup API copies a consistent image even while the live database is
                // open elsewhere.
                sourceConn.BackupDatabase(destConn);
            }, ct);

            // 2. Compress snapshot to Zip
            await Task.Run(() =>
            {
                using var archive = System.IO.Compression.ZipFile.Open(tempZip, System.IO.Compression.ZipArchiveMode.Create);
                // Restore looks for exactly this entry name inside the archive, so both sides must
                // change together.
                archive.CreateEntryFromFile(tempSnapshot, "ellavan.db", System.IO.Compression.CompressionLevel.Optimal);
            }, ct);

            // The whole zip is held in memory, and the ciphertext buffer below is the same size
            // again.
            var zipBytes = await File.ReadAllBytesAsync(tempZip, ct);

            // 3. AES-256-GCM Encryption
            var salt = RandomNumberGenerator.GetBytes(SaltSize);
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            // A fresh random salt per backup gives each file its own key, even with the same
            // passphrase; the salt is stored in the envelope so restore can re-derive the key.
            var key = Rfc2898DeriveBytes.Pbkdf2(recoveryPassphrase, salt, Iterations, HashAlgorithmName.SHA256, KeySize);

            // GCM adds no padding, so the ciphertext length equals the plaintext length and
            // authenticity rests on the separate 16-byte tag.
            var ciphertext = new byte[zipBytes.Length];
            var tag = new byte[TagSize];

            using (var aesGcm = new AesGcm(key, AesGcm.TagByteSizes.MaxSize))
            {
                // The magic header is authenticated as associated data but not encrypted; restore
                // must pass the identical bytes or the tag check fails.
                aesGcm.Encrypt(nonce, zipBytes, ciphertext, tag, associatedData: MagicHeader);
            }

            // 4. Write Strict Envelope (.rsbkp)
            await using (var fs = new FileStream(finalEncPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // This write order defines the format; the offsets read in
                // RestoreLocalEncryptedBackupAsync must match it.
                await fs.WriteAsync(MagicHeader, ct);
                await fs.WriteAsync(salt, ct);
                await fs.WriteAsync(nonce, ct);
                await fs.WriteAsync(tag, ct);
                await fs.WriteAsync(ciphertext, ct);
            }

            // 5. Compute SHA-256 of final remote-ready backup file
            string sha256;
            await using (var fs = File.OpenRead(finalEncPath))
            {
                // The hash covers the full envelope file as written, not the decrypted database.
                var hash = await SHA256.HashDataAsync(fs, ct);
                sha256 = Convert.ToHexString(hash);
            }

            var fileInfo = new FileInfo(finalEncPath);
            // Status is "Completed", not the "PendingUpload" value that CloudSyncQueueService
            // selects.
            var record = new BackupHistory
            {
                BusinessId = businessId,
                BackupDateUtc = DateTime.UtcNow,
                ProviderType = LannoLin.Domain.Enums.BackupProviderType.Local,
                FileName = finalEncName,
                LocalPath = finalEncPath,
                SizeBytes = fileInfo.Length,
                Sha256Hash = sha256,
                IsEncrypted = true,
                IsVerified = true,
                Status = "Completed"
            };

            _db.BackupHistories.Add(record);
            // The row is added only after the encrypted file and its hash exist; any earlier
            // exception adds no row.
            await _db.SaveChangesAsync(ct);

            return record;
        }
        finally
        {
            // Only the temp snapshot and zip are removed, on success or failure; the final .rsbkp
            // file is never deleted here.
            TryDelete(tempSnapshot);
            TryDelete(tempZip);
        }
    }

    public async Task RestoreLocalEncryptedBackupAsync(
        string encryptedBackupPath, string activeDbPath, string recoveryPassphrase, CancellationToken ct = default)
    {
        if (!File.Exists(encryptedBackupPath))
            throw new LannoLin.Domain.Common.DomainException("BKP_NOT_FOUND", "Backup file does not exist.");

        var fileBytes = await File.ReadAllBytesAsync(encryptedBackupPath, ct);
        // Fixed prefix size, e.g. 16 salt + 12 nonce + 16 tag = 44 bytes plus the header length.
        var headerLength = MagicHeader.Length + SaltSize + NonceSize + TagSize;

        // "<=" also rejects a file that is exactly the prefix, so at least one ciphertext byte is
        // required.
        if (fileBytes.Length <= headerLength || !fileBytes.AsSpan(0, MagicHeader.Length).SequenceEqual(MagicHeader))
            throw new LannoLin.Domain.Common.DomainException("BKP_INVALID_FORMAT", "Invalid or corrupted LannoLin backup file.");

        var offset = MagicHeader.Length;
        var salt = fileBytes.AsSpan(offset, SaltSize).ToArray(); offset += SaltSize;
        var nonce = fileBytes.AsSpan(offset, NonceSize).ToArray(); offset += NonceSize;
        var tag = fileBytes.AsSpan(offset, TagSize).ToArray(); offset += TagSize;
        var ciphertext = fileBytes.AsSpan(offset).ToArray();

        // The stored salt with the same iterations and hash reproduces the creation key only when
        // the passphrase matches.
        var key = Rfc2898DeriveBytes.Pbkdf2(recoveryPassphrase, salt, Iterations, HashAlgorithmName.SHA256, KeySize);

        var zipPayload = new byte[ciphertext.Length];
        try
        {
            using var aesGcm = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
            // Decrypt checks the tag over the ciphertext and header; a wrong passphrase or any
            // altered byte throws. Nothing has been written to disk yet at this point.
            aesGcm.Decrypt(nonce, ciphertext, tag, zipPayload, associatedData: MagicHeader);
        }
        catch (CryptographicException)
        {
            throw new LannoLin.Domain.Common.DomainException("BKP_DECRYPT_FAILED", "Incorrect recovery passphrase or corrupted backup file.");
        }

        var tempZip = Path.Combine(Path.GetTempPath(), $"lannolin_restore_{Guid.NewGuid():N}.zip");
        var tempExtractDir = Path.Combine(Path.GetTempPath(), $"lannolin_restore_{Guid.NewGuid():N}");
        // The safety copy sits next to the active database with a second-resolution UTC stamp and
        // is not removed afterwards.
        var safetyBackup = $"{activeDbPath}.pre_restore_{DateTime.UtcNow:yyyyMMddHHmmss}.bak";

        try
        {
            await File.WriteAllBytesAsync(tempZip, zipPayload, ct);
            // ExtractToDirectory creates the GUID-named folder.
            System.IO.Compression.ZipFile.ExtractToDirectory(tempZip, tempExtractDir);

            var extractedDb = Path.Combine(tempExtractDir, "ellavan.db");
            if (!File.Exists(extractedDb))
                throw new LannoLin.Domain.Common.DomainException("BKP_MISSING_DB", "Backup archive does not contain a valid database.");

            await Task.Run(() =>
            {
                // 6. Integrity check on the extracted database
                using var checkConn = new SqliteConnection($"Data Source={extractedDb};Mode=ReadOnly;Pooling=False;");
                checkConn.Open();
                using var cmd = checkConn.CreateCommand();
                cmd.CommandText = "PRAGMA integrity_check;";
                // integrity_check returns the single row "ok" when clean, otherwise the first
                // problem row. Throwing here happens before the active database is touched.
                var checkResult = cmd.ExecuteScalar()?.ToString();
                if (!string.Equals(checkResult, "ok", StringComparison.OrdinalIgnoreCase))
                    throw new LannoLin.Domain.Common.DomainException("BKP_INTEGRITY_FAILED", $"Database integrity check failed: {checkResult}");

                // 7. Safety pre-restore copy of the current active database
                if (File.Exists(activeDbPath))
                {
                    // The safety copy is made only when an active database already exists.
                    using var sourceConn = new SqliteConnection($"Data Source={activeDbPath};Mode=ReadOnly;Pooling=False;");
                    using var safetyConn = new SqliteConnection($"Data Source={safetyBackup};Pooling=False;");
                    sourceConn.Open();
                    safetyConn.Open();
                    sourceConn.BackupDatabase(safetyConn);
                }

                // 8. Clear pools & Overwrite Active Database via BackupDatabase
                SqliteConnection.ClearAllPools();
                // The restore source is opened read-only, so the extracted file is never modified.
                using var restoreConn = new SqliteConnection($"Data Source={extractedDb};Mode=ReadOnly;Pooling=False;");
                using var targetConn = new SqliteConnection($"Data Source={activeDbPath};Pooling=False;");
                restoreConn.Open();
                targetConn.Open();
                // The backup API overwrites the target's pages in place instead of swapping the
                // file, so the path stays the same.
                restoreConn.BackupDatabase(targetConn);
            }, ct);
        }
        finally
        {
            TryDelete(tempZip);
            // The extraction folder is removed recursively, and deletion errors are ignored.
            if (Directory.Exists(tempExtractDir)) { try { Directory.Delete(tempExtractDir, true); } catch { /* ignore */ } }
        }
    }

    /// <summary>
    /// Returns the 50 newest rows, newest first, across all businesses.
    /// </summary>
    public async Task<IReadOnlyList<BackupHistory>> GetBackupHistoryAsync(CancellationToken ct = default)
        => await _db.BackupHistories.OrderByDescending(b => b.BackupDateUtc).Take(50).ToListAsync(ct);

    private static void TryDelete(string path)
    {
        // Deletion errors are swallowed so cleanup inside a finally cannot replace the exception
        // that caused it.
        if (File.Exists(path)) { try { File.Delete(path); } catch { /* ignore */ } }
    }
}
