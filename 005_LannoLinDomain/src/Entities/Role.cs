/*
 * A named role with a system flag, whose permissions are held as RolePermission links in a list
 * that starts empty.
 */
using LannoLin.Domain.Common;

namespace LannoLin.Domain.Entities;

public sealed class Role : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsSystemRole { get; set; }
    public ICollection<RolePermission> RolePermissions { get; set; } = new List<RolePermission>();
}
