/*
 * A code with a description, default GST and cess rates and a service flag, based on BaseEntity
 * rather than BusinessScopedEntity.
 */
using LannoLin.Domain.Common;

namespace LannoLin.Domain.Entities;

public sealed class HsnMaster : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal DefaultGstRate { get; set; }
    public decimal DefaultCessRate { get; set; }
    public bool IsService { get; set; }
}
