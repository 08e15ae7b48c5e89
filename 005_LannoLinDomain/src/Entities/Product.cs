/*
 * Describes an item with its base unit, tax rates, price points, stock-tracking flags and
 * barcodes, with no logic of its own.
 */
using LannoLin.Domain.Common;
using LannoLin.Domain.Enums;

namespace LannoLin.Domain.Entities;

public sealed class Product : BusinessScopedEntity
{
    public string Name { get; set; } = string.Empty;
    public string Sku { get; set; } = string.Empty;
    public ProductType ProductType { get; set; } = ProductType.Goods;
    /// <summary>
    /// This is a non-nullable Guid, so it is Guid.Empty until assigned, while the BaseUnit
    /// navigation beside it is nullable.
    /// </summary>
    public Guid BaseUnitId { get; set; }
    public UnitOfMeasure? BaseUnit { get; set; }
    public string? HsnSacCode { get; set; }
    public decimal GstRatePercent { get; set; }
    public decimal CessRatePercent { get; set; }
    public decimal PurchasePrice { get; set; }
    public decimal SellingPrice { get; set; }
    public decimal WholesalePrice { get; set; }
    public decimal Mrp { get; set; }
    public bool IsTaxInclusive { get; set; }
    public decimal MinimumStockLevel { get; set; }
    public bool IsSalesTaxExempt { get; set; }
    public bool TrackStock { get; set; }
    /// <summary>
    /// The three tracking flags are independent; nothing here requires TrackStock for TrackBatches
    /// or TrackExpiry.
    /// </summary>
    public bool TrackBatches { get; set; }
    public bool TrackExpiry { get; set; }
    public bool IsActive { get; set; } = true;
    public ICollection<ProductBarcode> Barcodes { get; set; } = new List<ProductBarcode>();
}
