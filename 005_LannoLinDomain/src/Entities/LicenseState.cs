/*
 * Stores a licence's plan, status, issue, expiry and last-verified UTC times, offline grace days,
 * and an optional device fingerprint, masked key and signed payload.
 */
using LannoLin.Domain.Common;
using LannoLin.Domain.Enums;

namespace LannoLin.Domain.Entities;

public sealed class LicenseState : BaseEntity
{
    public string PlanName { get; set; } = string.Empty;
    public LicenseStatus Status { get; set; }
    public DateTime IssuedAtUtc { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
    public DateTime LastVerifiedUtc { get; set; }
    public int OfflineGraceDays { get; set; }
    public string? DeviceFingerprint { get; set; }
    public string? LicenseKeyMasked { get; set; }
    public string? SignedEntitlementPayload { get; set; }
}
