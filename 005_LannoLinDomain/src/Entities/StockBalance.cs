/*
 * For each warehouse and product, holds the quantity on hand, average cost and total value as
 * stored figures; none of them is computed here.
 */
using LannoLin.Domain.Common;

namespace LannoLin.Domain.Entities;

public sealed class StockBalance : BusinessScopedEntity
{
    public Guid WarehouseId { get; set; }
    public Guid ProductId { get; set; }
    public decimal QuantityOnHand { get; set; }
    public decimal AverageCost { get; set; }
    public decimal TotalValue { get; set; }
    public Product? Product { get; set; }
}
