/*
 * A named date range with current and closed flags; nothing here keeps StartDate before EndDate.
 */
using LannoLin.Domain.Common;

namespace LannoLin.Domain.Entities;

public sealed class FinancialYear : BusinessScopedEntity
{
    public string Name { get; set; } = string.Empty;
    public DateOnly StartDate { get; set; }
    public DateOnly EndDate { get; set; }
    public bool IsCurrent { get; set; }
    public bool IsClosed { get; set; }
}
