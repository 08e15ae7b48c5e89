/*
 * Moves stock of one product between two warehouses of a business, and lists the business's active
 * warehouses. TransferStockAsync rejects same-warehouse and non-positive transfers. Inside one
 * database transaction, it reads the source's average cost and records a TransferOut and a
 * matching TransferIn through the inventory engine. Both movements use that cost and one shared
 * reference. An audit entry is added and saved before the transaction commits.
 */
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Engines;
using LannoLin.Application.Interfaces;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;
using LannoLin.Domain.Common;

namespace LannoLin.Application.Services;

public sealed class WarehouseTransferService : IWarehouseTransferService
{
    private readonly IEllaVanDbContext _db;
    private readonly IInventoryEngine _inventory;

    public WarehouseTransferService(IEllaVanDbContext db, IInventoryEngine inventory)
    {
        _db = db;
        _inventory = inventory;
    }

    public async Task TransferStockAsync(Guid businessId, Guid branchId, Guid sourceWarehouseId, Guid destinationWarehouseId,
        Guid productId, decimal quantityInBaseUnits, string? notes, Guid? userId = null, CancellationToken ct = default)
    {
        if (sourceWarehouseId == destinationWarehouseId)
        {
            throw new DomainException("TRF_SAME_WAREHOUSE", "Source and destination warehouses must be different.");
        }

        if (quantityInBaseUnits <= 0)
        {
            throw new DomainException("TRF_INVALID_QTY", "Transfer quantity must be greater than zero.");
        }

        await using var tx = await _db.BeginTransactionAsync(ct);

        var balance = await _inventory.GetStockBalanceAsync(sourceWarehouseId, productId, ct);
        // With no source balance the cost is zero; both legs use the same cost, so the value
        // leaving the source equals the value arriving.
        var unitCost = balance?.AverageCost ?? 0m;
        // The reference is the UTC time to the second, shared by both movements and the audit
        // text.
        var refNo = $"TRF-{DateTime.UtcNow:yyyyMMddHHmmss}";

        // 1. Debit Source Warehouse
        await _inventory.RecordMovementAsync(new StockMovementRequest(
            businessId, branchId, sourceWarehouseId, productId,
            null, StockMovementType.TransferOut, -quantityInBaseUnits, unitCost,
            "WarehouseTransfer", null, refNo, notes, userId, false), ct);

        // 2. Credit Destination Warehouse
        await _inventory.RecordMovementAsync(new StockMovementRequest(
            businessId, branchId, destinationWarehouseId, productId,
            null, StockMovementType.TransferIn, quantityInBaseUnits, unitCost,
            "WarehouseTransfer", null, refNo, notes, userId, false), ct);

        _db.AuditLogs.Add(new AuditLog
        {
            BusinessId = businessId,
            UserId = userId,
            Action = "WarehouseTransfer",
            EntityName = nameof(Product),
            EntityId = productId.ToString(),
            Details = $"Transferred {quantityInBaseUnits} units ({refNo}). {notes}"
        });

        // Saving before the commit keeps the audit row inside the transaction; if any step above
        // throws, the transaction is disposed without being committed.
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Only active warehouses are returned, ordered by name.
    /// </summary>
    public async Task<IReadOnlyList<Warehouse>> GetWarehousesAsync(Guid businessId, CancellationToken ct = default)
        => await _db.Warehouses.Where(w => w.BusinessId == businessId && w.IsActive).OrderBy(w => w.Name).ToListAsync(ct);
}
