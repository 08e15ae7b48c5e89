/*
 * A named tax percentage for a business, with no range check.
 */
using LannoLin.Domain.Common;

namespace LannoLin.Domain.Entities;

public sealed class TaxRate : BusinessScopedEntity
{
    public string Name { get; set; } = string.Empty;
    public decimal RatePercent { get; set; }
}
