/*
 * A login account with a password hash and salt, a role, an active flag, a failed-attempt counter
 * and optional lock-out and last-login times; no login rules are applied here.
 */
using LannoLin.Domain.Common;

namespace LannoLin.Domain.Entities;

public sealed class User : BusinessScopedEntity
{
    public string Username { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string? Mobile { get; set; }
    public string PasswordHash { get; set; } = string.Empty;
    public string PasswordSalt { get; set; } = string.Empty;
    public Guid RoleId { get; set; }
    public Role? Role { get; set; }
    public bool IsActive { get; set; } = true;
    public int FailedLoginAttempts { get; set; }
    public DateTime? LockedUntilUtc { get; set; }
    public DateTime? LastLoginUtc { get; set; }
}
