/*
 * Records one backup: provider, UTC date, file name, optional local and remote paths, size in
 * bytes, optional SHA-256 hash, encrypted and verified flags, a free-text status and an optional
 * error message.
 */
using LannoLin.Domain.Common;
using LannoLin.Domain.Enums;

namespace LannoLin.Domain.Entities;

public sealed class BackupHistory : BaseEntity
{
    /// <summary>
    /// Null for a backup made on exit, which records no business.
    /// </summary>
    public Guid? BusinessId { get; set; }
    public BackupProviderType ProviderType { get; set; }
    public DateTime BackupDateUtc { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string? LocalPath { get; set; }
    public string? RemotePath { get; set; }
    public long SizeBytes { get; set; }
    public string? Sha256Hash { get; set; }
    public bool IsEncrypted { get; set; }
    public bool IsVerified { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? ErrorMessage { get; set; }
}
