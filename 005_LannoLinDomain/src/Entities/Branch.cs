/*
 * One branch of a business: name, code, address and state code, a default flag, and an active flag
 * that starts true.
 */
using LannoLin.Domain.Common;

namespace LannoLin.Domain.Entities;

public sealed class Branch : BusinessScopedEntity
{
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string StateCode { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; } = true;
}
