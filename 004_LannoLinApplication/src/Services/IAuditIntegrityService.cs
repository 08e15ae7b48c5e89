using LannoLin.Domain.Entities;

namespace LannoLin.Application.Services;

/// <summary>
/// Anti-altering / anti-duplication surface.
///
/// This is DETECTION and FORENSICS, not "cheat impossible" — a determined actor
/// with direct DB + app source access can rewrite rows and recompute every hash.
/// What it does do is make tampering visible when the stored data is checked.
/// </summary>
public interface IAuditIntegrityService
{
    /// <summary>
    /// Recomputes a business's integrity checks and reports any difference
    /// against what is on file.
    /// </summary>
    Task<IntegrityCheckReport> VerifyIntegrityAsync(Guid businessId, CancellationToken ct = default);

    /// <summary>
    /// take caps the number of rows returned, defaulting to 100.
    /// </summary>
    Task<IReadOnlyList<AuditLog>> GetRecentAuditLogsAsync(Guid businessId, int take = 100, CancellationToken ct = default);
}
