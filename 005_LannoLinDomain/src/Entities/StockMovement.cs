/*
 * One typed, UTC-timestamped stock change for a product in a warehouse, optionally tied to a
 * batch, with costs, the resulting balance and a reference to its source document.
 */
using LannoLin.Domain.Common;
using LannoLin.Domain.Enums;

namespace LannoLin.Domain.Entities;

public sealed class StockMovement : BusinessScopedEntity
{
    public Guid BranchId { get; set; }
    public Guid WarehouseId { get; set; }
    public Guid ProductId { get; set; }
    public Guid? BatchId { get; set; }
    public StockMovementType MovementType { get; set; }
    public DateTime MovementDateUtc { get; set; }
    /// <summary>
    /// Signed: inbound positive, outbound negative, so the balance is the plain sum.
    /// </summary>
    public decimal QuantityInBaseUnits { get; set; }
    public decimal UnitCost { get; set; }
    public decimal TotalCost { get; set; }
    /// <summary>
    /// Stored rather than computed here; with signed quantities it is the prior balance plus
    /// QuantityInBaseUnits, so 10 on hand followed by -3 gives 7.
    /// </summary>
    public decimal BalanceAfterMovement { get; set; }
    public string ReferenceType { get; set; } = string.Empty;
    public Guid? ReferenceId { get; set; }
    public string ReferenceNumber { get; set; } = string.Empty;
    public string? Notes { get; set; }
    public Guid? CreatedByUserId { get; set; }
}
