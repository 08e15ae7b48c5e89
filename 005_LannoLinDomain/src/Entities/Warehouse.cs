using LannoLin.Domain.Common;

namespace LannoLin.Domain.Entities;

public sealed class Warehouse : BusinessScopedEntity
{
    public Guid BranchId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    /// <summary>
    /// Defaults to active because the Returns page creates warehouses without setting it.
    /// </summary>
    public bool IsActive { get; set; } = true;
}
