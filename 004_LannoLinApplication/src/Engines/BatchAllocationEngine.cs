/*
 * Allocates sale stock for one product in one warehouse, either from a single operator-chosen
 * batch or by walking active, unexpired batches in expiry order and deducting from each in turn.
 * AllocateFefoAsync only changes tracked entities and never saves, so the caller must call
 * SaveChangesAsync for the deductions and status changes to persist. GetNearExpiryBatchesAsync is
 * a read-only report. QuarantineExpiredBatchesAsync marks expired active batches and saves at
 * once.
 */
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Interfaces;
using LannoLin.Domain.Common;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;

namespace LannoLin.Application.Engines;

/// <summary>
/// FEFO (First-Expiry-First-Out) batch-allocation engine.
/// On every sale it automatically picks the batches whose expiry date is the earliest. A batch
/// that is expired or quarantined is skipped and never allocated.
/// </summary>
public sealed class BatchAllocationEngine : IBatchAllocationEngine
{
    private readonly IEllaVanDbContext _db;

    public BatchAllocationEngine(IEllaVanDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<BatchAllocationResult>> AllocateFefoAsync(
        Guid productId, Guid warehouseId, decimal requiredBaseQuantity, DateOnly saleDate,
        Guid? overrideBatchId = null, string? overrideReason = null, CancellationToken ct = default)
    {
        // Zero or negative quantities are rejected before any database query runs.
        if (requiredBaseQuantity <= 0)
            throw new ArgumentOutOfRangeException(nameof(requiredBaseQuantity));

        var product = await _db.Products.FirstOrDefaultAsync(p => p.Id == productId, ct)
            ?? throw new DomainException("INV_PRODUCT_NOT_FOUND", "Product not found.");

        // ── Manual override: the operator deliberately picks one batch (audit-reason required). ──
        if (overrideBatchId.HasValue)
        {
            if (string.IsNullOrWhiteSpace(overrideReason))
                throw new DomainException("INV_OVERRIDE_REASON_REQUIRED",
                    "An audit reason is required when overriding FEFO batch selection.");

            var pinned = await _db.StockBatches
                .FirstOrDefaultAsync(b => b.Id == overrideBatchId.Value && b.ProductId == productId && b.WarehouseId == warehouseId, ct)
                ?? throw new DomainException("INV_BATCH_NOT_FOUND", "Selected batch was not found.");

            // A batch expiring on the sale date itself is treated as expired (<=), matching the
            // strict > used by the FEFO filter below.
            if (pinned.ExpiryDate.HasValue && pinned.ExpiryDate.Value <= saleDate)
                throw new ExpiredBatchException(pinned.BatchNumber, pinned.ExpiryDate.Value);
            if (pinned.Status != BatchStatus.Active)
                throw new DomainException("INV_BATCH_INACTIVE", $"Batch '{pinned.BatchNumber}' is {pinned.Status} and cannot be sold.");
            // An override draws only from the pinned batch, so a shortfall there throws rather
            // than spilling into other batches.
            if (pinned.AvailableQuantity < requiredBaseQuantity)
                throw new InsufficientStockException(productId, product.Name, requiredBaseQuantity, pinned.AvailableQuantity);

            pinned.AvailableQuantity -= requiredBaseQuantity;
            // Only an exact zero marks the batch Exhausted, which keeps it out of later FEFO
            // candidate queries.
            if (pinned.AvailableQuantity == 0) pinned.Status = BatchStatus.Exhausted;
            pinned.UpdatedAtUtc = DateTime.UtcNow;

            // The true flag and the reason mark this result as an override for auditing; FEFO
            // results pass false and null.
            return new[] { new BatchAllocationResult(pinned, requiredBaseQuantity, true, overrideReason) };
        }

        // ── FEFO: earliest expiry first. Expired / quarantined / consumed batches are excluded. ──
        var candidates = await _db.StockBatches
            .Where(b => b.ProductId == productId
                        && b.WarehouseId == warehouseId
                        && (int)b.Status == (int)BatchStatus.Active
                        && b.AvailableQuantity > 0m
                        && (b.ExpiryDate == null || b.ExpiryDate > saleDate))   // explicitly skip expired
            .OrderBy(b => b.ExpiryDate == null ? 1 : 0)     // batches WITH an expiry date come first
            .ThenBy(b => b.ExpiryDate)                      // …and the earliest date wins
            .ThenBy(b => b.PurchaseDate)                    // tie-break: oldest purchase
            .ToListAsync(ct);

        // The total is checked before any batch is changed, so a shortfall throws with nothing
        // deducted. For example, batches holding 5 and 3 against a need of 10 give a total of 8,
        // and the method throws.
        var totalAvailable = candidates.Sum(b => b.AvailableQuantity);
        if (totalAvailable < requiredBaseQuantity)
            throw new InsufficientStockException(productId, product.Name, requiredBaseQuantity, totalAvailable);

        var results = new List<BatchAllocationResult>();
        var remaining = requiredBaseQuantity;

        foreach (var batch in candidates)
        {
            // With a need of 7 and candidates of 5 (earlier expiry) then 3, the first batch gives
            // 5 and becomes Exhausted, the second gives 2 and keeps 1, and the loop stops once
            // remaining reaches 0.
            if (remaining <= 0) break;
            var pick = Math.Min(batch.AvailableQuantity, remaining);
            batch.AvailableQuantity -= pick;
            if (batch.AvailableQuantity == 0) batch.Status = BatchStatus.Exhausted;
            batch.UpdatedAtUtc = DateTime.UtcNow;

            results.Add(new BatchAllocationResult(batch, pick, false, null));
            remaining -= pick;
        }

        return results;
    }

    public async Task<IReadOnlyList<StockBatch>> GetNearExpiryBatchesAsync(
        Guid businessId, DateOnly asOfDate, int withinDays, CancellationToken ct = default)
    {
        // The cutoff is inclusive, and there is no lower bound. With withinDays 30, a batch
        // expiring exactly 30 days after asOfDate is listed, and so is an already-expired batch
        // that is still Active.
        var cutoff = asOfDate.AddDays(withinDays);
        return await _db.StockBatches.Include(b => b.Product)
            .Where(b => b.BusinessId == businessId
                        && (int)b.Status == (int)BatchStatus.Active
                        && b.AvailableQuantity > 0m
                        && b.ExpiryDate != null
                        && b.ExpiryDate <= cutoff)
            .OrderBy(b => b.ExpiryDate)
            .ToListAsync(ct);
    }

    public async Task<int> QuarantineExpiredBatchesAsync(Guid businessId, DateOnly asOfDate, CancellationToken ct = default)
    {
        // AvailableQuantity is not filtered here, so empty active batches past expiry are also
        // marked. The <= test matches the expiry rule used for sales.
        var expired = await _db.StockBatches
            .Where(b => b.BusinessId == businessId
                        && (int)b.Status == (int)BatchStatus.Active
                        && b.ExpiryDate != null
                        && b.ExpiryDate <= asOfDate)
            .ToListAsync(ct);

        foreach (var b in expired)
        {
            b.Status = BatchStatus.Expired;
            b.UpdatedAtUtc = DateTime.UtcNow;
        }
        // The save runs even when nothing matched. The count returned is the number of batches
        // marked.
        await _db.SaveChangesAsync(ct);
        return expired.Count;
    }
}
