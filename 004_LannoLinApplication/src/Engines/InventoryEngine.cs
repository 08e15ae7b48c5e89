/*
 * Records stock movements against a balance kept per warehouse and product, and converts unit
 * quantities to base units. RecordMovementAsync loads the product and then finds or creates the
 * balance. It rejects any result below zero unless the request allows negative stock, and
 * re-averages cost on inbound quantities. It then saves the balance and a new movement row in one
 * SaveChangesAsync call. ConvertToBaseUnitsAsync yields the base-unit quantity that the request
 * carries.
 */
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Interfaces;
using LannoLin.Domain.Common;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;

namespace LannoLin.Application.Engines;

/// <summary>
/// The sign of QuantityInBaseUnits sets direction: positive adds stock, negative removes it.
/// UnitCost is used as given for inbound rows, and only as a fallback for outbound rows.
/// </summary>
public sealed record StockMovementRequest(
    Guid BusinessId, Guid BranchId, Guid WarehouseId, Guid ProductId, Guid? BatchId,
    StockMovementType MovementType, decimal QuantityInBaseUnits, decimal UnitCost,
    string ReferenceType, Guid? ReferenceId, string ReferenceNumber, string? Notes = null,
    Guid? UserId = null, bool AllowNegativeStock = false);

public sealed class InventoryEngine : IInventoryEngine
{
    private readonly IEllaVanDbContext _db;
    public InventoryEngine(IEllaVanDbContext db) { _db = db; }

    public async Task<decimal> ConvertToBaseUnitsAsync(Guid productId, Guid unitId, decimal quantity, CancellationToken ct = default)
    {
        var product = await _db.Products.FirstOrDefaultAsync(p => p.Id == productId, ct)
            ?? throw new DomainException("INV_PRODUCT_NOT_FOUND", "Product not found.");
        // The base unit passes through unchanged; any other unit is multiplied by its configured
        // factor, e.g. 3 boxes at factor 12 gives 36.
        if (product.BaseUnitId == unitId) return quantity;
        var conv = await _db.ProductUnitConversions.FirstOrDefaultAsync(c => c.ProductId == productId && c.AlternateUnitId == unitId, ct)
            ?? throw new DomainException("INV_UNIT_CONVERSION_MISSING", "No unit conversion configured for the selected unit.");
        return quantity * conv.ConversionFactorToBase;
    }

    public async Task<StockMovement> RecordMovementAsync(StockMovementRequest request, CancellationToken ct = default)
    {
        var product = await _db.Products.FirstOrDefaultAsync(p => p.Id == request.ProductId, ct)
            ?? throw new DomainException("INV_PRODUCT_NOT_FOUND", "Product not found.");

        // The balance is keyed by warehouse and product only, so BranchId and BatchId do not split
        // it.
        var balance = await _db.StockBalances.FirstOrDefaultAsync(
            b => b.WarehouseId == request.WarehouseId && b.ProductId == request.ProductId, ct);
        if (balance is null)
        {
            // A new balance starts empty but priced at the product's purchase price, so an
            // outbound movement on it is costed at that price when it is above zero.
            balance = new StockBalance
            {
                BusinessId = request.BusinessId, WarehouseId = request.WarehouseId, ProductId = request.ProductId,
                QuantityOnHand = 0, AverageCost = product.PurchasePrice, TotalValue = 0
            };
            _db.StockBalances.Add(balance);
        }

        var newQty = balance.QuantityOnHand + request.QuantityInBaseUnits;
        // Example: with 5 on hand, a request of -8 gives -3 and throws unless AllowNegativeStock
        // is set.
        if (newQty < 0 && !request.AllowNegativeStock)
            throw new InsufficientStockException(product.Id, product.Name, Math.Abs(request.QuantityInBaseUnits), balance.QuantityOnHand);

        // Weighted average cost update for inbound movements
        decimal unitCost = request.QuantityInBaseUnits >= 0
            ? request.UnitCost
            : (balance.AverageCost > 0 ? balance.AverageCost : request.UnitCost);
        // Outbound rows take the current average cost, or the request cost when the average is not
        // above zero; the total is the absolute quantity times that cost, rounded to 2 places.
        decimal totalCost = Math.Round(Math.Abs(request.QuantityInBaseUnits) * unitCost, 2, MidpointRounding.AwayFromZero);

        if (request.QuantityInBaseUnits > 0)
        {
            // A negative on-hand quantity counts as zero here, so a shortfall does not skew the
            // average. Example: 10 at 2.00 plus 5 at 3.50 gives (20 + 17.5) / 15 = 2.50. Outbound
            // movements leave the average unchanged.
            var oldValue = Math.Max(0, balance.QuantityOnHand) * balance.AverageCost;
            var addValue = request.QuantityInBaseUnits * request.UnitCost;
            var newQtyAvg = Math.Max(0, balance.QuantityOnHand) + request.QuantityInBaseUnits;
            balance.AverageCost = newQtyAvg > 0
                ? Math.Round((oldValue + addValue) / newQtyAvg, 4, MidpointRounding.AwayFromZero)
                : request.UnitCost;
        }

        balance.QuantityOnHand = newQty;
        // TotalValue is recomputed from quantity and average cost, so it turns negative along with
        // a negative quantity.
        balance.TotalValue = Math.Round(balance.QuantityOnHand * balance.AverageCost, 2, MidpointRounding.AwayFromZero);
        balance.UpdatedAtUtc = DateTime.UtcNow;

        var movement = new StockMovement
        {
            BusinessId = request.BusinessId,
            BranchId = request.BranchId,
            WarehouseId = request.WarehouseId,
            ProductId = request.ProductId,
            BatchId = request.BatchId,
            MovementType = request.MovementType,
            MovementDateUtc = DateTime.UtcNow,
            QuantityInBaseUnits = request.QuantityInBaseUnits,
            UnitCost = unitCost,
            TotalCost = totalCost,
            BalanceAfterMovement = newQty,
            ReferenceType = request.ReferenceType,
            ReferenceId = request.ReferenceId,
            ReferenceNumber = request.ReferenceNumber,
            Notes = request.Notes,
            CreatedByUserId = request.UserId
        };
        _db.StockMovements.Add(movement);
        // The balance and the movement are persisted in this one save; an earlier throw leaves
        // both unsaved.
        await _db.SaveChangesAsync(ct);
        return movement;
    }

    /// <summary>
    /// Returns null when no balance row exists yet for the warehouse and product.
    /// </summary>
    public Task<StockBalance?> GetStockBalanceAsync(Guid warehouseId, Guid productId, CancellationToken ct = default)
        => _db.StockBalances.FirstOrDefaultAsync(b => b.WarehouseId == warehouseId && b.ProductId == productId, ct);
}
