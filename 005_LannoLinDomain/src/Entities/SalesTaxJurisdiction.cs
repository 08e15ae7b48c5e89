/*
 * Holds one sales-tax area's four component rates and exposes their sum for use as a single rate.
 */
using LannoLin.Domain.Common;

namespace LannoLin.Domain.Entities;

public sealed class SalesTaxJurisdiction : BusinessScopedEntity
{
    public string Name { get; set; } = string.Empty;
    public string StateCode { get; set; } = string.Empty;
    public string? County { get; set; }
    public string? City { get; set; }
    public string? ZipCode { get; set; }
    public decimal StateRatePercent { get; set; }
    public decimal CountyRatePercent { get; set; }
    public decimal CityRatePercent { get; set; }
    public decimal SpecialRatePercent { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsDefault { get; set; }
    /// <summary>
    /// The sum is recomputed on every read and never stored; for example, 6.25 + 1 + 1.5 + 0 gives
    /// 8.75.
    /// </summary>
    public decimal CombinedRatePercent => StateRatePercent + CountyRatePercent + CityRatePercent + SpecialRatePercent;
}
