using LannoLin.Domain.Entities;

namespace LannoLin.Application.Engines;

/// <summary>
/// FEFO / FIFO stock allocation and expiry quarantine.
///
/// A stock batch's physical unit is the BASE unit, so allocation quantities
/// here are always in base units — callers convert a sale quantity with
/// <see cref="IInventoryEngine.ConvertToBaseUnitsAsync"/> first.
/// </summary>
public interface IBatchAllocationEngine
{
    /// <summary>
    /// Allocates the required quantity from the earliest-expiring (FEFO) non-expired,
    /// non-quarantined batches with stock in the warehouse.
    ///
    /// FIFO/FEFO violations are operationally dangerous, so an override is never silent:
    /// when <paramref name="overrideBatchId"/> is provided a non-blank
    /// <paramref name="overrideReason"/> is required and the result is flagged
    /// as an override.
    /// </summary>
    Task<IReadOnlyList<BatchAllocationResult>> AllocateFefoAsync(Guid productId, Guid warehouseId, decimal requiredBaseQuantity, DateOnly saleDate, Guid? overrideBatchId = null, string? overrideReason = null, CancellationToken ct = default);

    /// <summary>
    /// withinDays counts forward from asOfDate to find batches about to expire.
    /// </summary>
    Task<IReadOnlyList<StockBatch>> GetNearExpiryBatchesAsync(Guid businessId, DateOnly asOfDate, int withinDays, CancellationToken ct = default);

    /// <summary>
    /// Returns the number of batches quarantined, which can be zero when none have expired.
    /// </summary>
    Task<int> QuarantineExpiredBatchesAsync(Guid businessId, DateOnly asOfDate, CancellationToken ct = default);
}
