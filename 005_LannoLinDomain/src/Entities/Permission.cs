/*
 * A permission code grouped under a module, linked to roles through RolePermission.
 */
using LannoLin.Domain.Common;

namespace LannoLin.Domain.Entities;

public sealed class Permission : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Module { get; set; } = string.Empty;
    public string? Description { get; set; }
}
