/*
 * A unit's code and name with a decimal-places count; nothing checks its range.
 */
using LannoLin.Domain.Common;

namespace LannoLin.Domain.Entities;

public sealed class UnitOfMeasure : BusinessScopedEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int DecimalPlaces { get; set; }
}
