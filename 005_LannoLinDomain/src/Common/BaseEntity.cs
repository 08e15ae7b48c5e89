/*
 * Each entity is built with a new Guid and the current UTC creation time; scoped ones add
 * BusinessId.
 */
namespace LannoLin.Domain.Common;
public abstract class BaseEntity { public Guid Id { get; set; } = Guid.NewGuid(); public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow; public DateTime? UpdatedAtUtc { get; set; } }
public abstract class BusinessScopedEntity : BaseEntity { public Guid BusinessId { get; set; } }
