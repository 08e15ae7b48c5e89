/*
 * One received batch of a product in a warehouse, with an optional supplier and dates, costs and
 * prices, received, free and available quantities, and a status that starts as Active.
 */
using LannoLin.Domain.Common;
using LannoLin.Domain.Enums;

namespace LannoLin.Domain.Entities;

public sealed class StockBatch : BusinessScopedEntity
{
    public Guid ProductId { get; set; }
    public Guid WarehouseId { get; set; }
    public Guid? SupplierId { get; set; }
    public string BatchNumber { get; set; } = string.Empty;
    public DateOnly? ManufacturingDate { get; set; }
    public DateOnly? ExpiryDate { get; set; }
    public DateOnly PurchaseDate { get; set; }
    public decimal PurchaseCost { get; set; }
    public decimal SellingPrice { get; set; }
    public decimal Mrp { get; set; }
    public decimal QuantityReceived { get; set; }
    public decimal FreeQuantity { get; set; }
    /// <summary>
    /// Stored separately from QuantityReceived and FreeQuantity; nothing here keeps them in step.
    /// </summary>
    public decimal AvailableQuantity { get; set; }
    public BatchStatus Status { get; set; } = BatchStatus.Active;
    public Product? Product { get; set; }
}
