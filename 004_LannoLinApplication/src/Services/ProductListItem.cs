/*
 * Holds one product's identity, pricing, tax, stock and tracking settings as an immutable record
 * for product listings.
 */
namespace LannoLin.Application.Services
{
    /// <summary>
    /// Positional record, so equality compares all fifteen fields by value.
    /// </summary>
    public sealed record ProductListItem(
    Guid Id,
    string Name,
    string Sku,
    string? PrimaryBarcode,
    string BaseUnitCode,
    string? HsnSacCode,
    decimal GstRatePercent,
    decimal PurchasePrice,
    decimal SellingPrice,
    decimal Mrp,
    decimal StockOnHand,
    decimal MinimumStockLevel,
    bool TrackBatches,
    bool TrackExpiry,
    bool IsActive);
}
