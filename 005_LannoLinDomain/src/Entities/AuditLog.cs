/*
 * One audit entry for a business: optional user id and name, action, entity name and optional id,
 * optional details, and a UTC timestamp defaulting to creation time.
 */
using LannoLin.Domain.Common;

namespace LannoLin.Domain.Entities;

public sealed class AuditLog : BusinessScopedEntity
{
    public Guid? UserId { get; set; }
    public string? Username { get; set; }
    public string Action { get; set; } = string.Empty;
    public string EntityName { get; set; } = string.Empty;
    public string? EntityId { get; set; }
    public string? Details { get; set; }
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
}
