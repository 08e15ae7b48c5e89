/*
 * Records when a user's session started, in UTC, with an active flag.
 */
using LannoLin.Domain.Common;

namespace LannoLin.Domain.Entities;

public sealed class UserSession : BusinessScopedEntity
{
    public Guid UserId { get; set; }
    public DateTime StartedAtUtc { get; set; }
    public bool IsActive { get; set; }
}
