/*
 * A join row pairing one role with one permission by their Guid keys.
 */
using LannoLin.Domain.Common;

namespace LannoLin.Domain.Entities;

public sealed class RolePermission : BaseEntity
{
    public Guid RoleId { get; set; }
    public Guid PermissionId { get; set; }
    public Role? Role { get; set; }
    public Permission Permission { get; set; } = null!;
}
