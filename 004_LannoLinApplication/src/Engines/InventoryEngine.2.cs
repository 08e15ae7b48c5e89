using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;

namespace LannoLin.Application.Engines;

/// <summary>
/// Stock movements and unit conversion.
///
/// Every movement writes an immutable, signed ledger row in the same transaction
/// as the balance change — the balance never diverges from the sum of its movements.
/// </summary>
public interface IInventoryEngine
{
    /// <summary>
    /// Batches hold base units, so every sale or stock quantity must pass through here before
    /// allocation or a movement.
    /// </summary>
    Task<decimal> ConvertToBaseUnitsAsync(Guid productId, Guid unitId, decimal quantity, CancellationToken ct = default);

    /// <summary>
    /// Applies the movement in <paramref name="request"/> atomically. Does NOT create its own
    /// transaction so it can be composed inside a larger one (sales finalization) without
    /// nesting transactions.
    /// </summary>
    Task<StockMovement> RecordMovementAsync(StockMovementRequest request, CancellationToken ct = default);

    /// <summary>
    /// Null when no balance row exists yet for that warehouse and product.
    /// </summary>
    Task<StockBalance?> GetStockBalanceAsync(Guid warehouseId, Guid productId, CancellationToken ct = default);
}
