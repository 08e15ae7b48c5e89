/*
 * Manages a business's products and their stock: creating products with an optional barcode,
 * opening stock and opening journal; updating details and prices; searching and barcode lookup;
 * and manual quantity adjustments. Rows are written through the database context, stock movements
 * go to the inventory engine and balanced journals go to the accounting engine. Create and adjust
 * run their saves, the movement and the journal inside one transaction opened on the context, so a
 * throw before commit leaves that work uncommitted. Update and adjust first check the acting
 * user's role permission when a user id is given, and both add an audit log entry.
 */
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Engines;
using LannoLin.Application.Interfaces;
using LannoLin.Domain.Common;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;

namespace LannoLin.Application.Services;

public sealed class ProductService : IProductService
{
    private readonly IEllaVanDbContext _db;
    private readonly IInventoryEngine _inventory;
    private readonly IAccountingEngine _accounting;

    public ProductService(IEllaVanDbContext db, IInventoryEngine inventory, IAccountingEngine accounting)
    {
        _db = db;
        _inventory = inventory;
        _accounting = accounting;
    }

    /// <summary>
    /// Validates the request and rejects a duplicate SKU before opening the transaction. Inside it,
    /// the product and barcode are saved, then an optional batch, opening movement and journal, and
    /// the commit comes last.
    /// </summary>
    public async Task<Product> CreateProductAsync(CreateProductRequest request, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new DomainException("PROD_NAME_REQUIRED", "Product name is required.");
        if (string.IsNullOrWhiteSpace(request.Sku))
            throw new DomainException("PROD_SKU_REQUIRED", "Product SKU is required.");

        // SKUs are stored trimmed and upper-cased, so " ab-1 " becomes "AB-1". The duplicate check
        // and FindByBarcodeAsync both depend on this form.
        var skuValue = request.Sku.Trim().ToUpperInvariant();
        // Uniqueness is checked only within the same business, so two businesses may hold the same
        // SKU.
        var skuExists = await _db.Products.AnyAsync(p => p.BusinessId == request.BusinessId && p.Sku == skuValue, ct);
        if (skuExists) throw new DomainException("PROD_DUPLICATE_SKU", $"A product with SKU '{request.Sku}' already exists.");

        // Disposed in the finally block. Any throw before CommitAsync skips the commit.
        var tx = await _db.BeginTransactionAsync(ct);
        try
        {
            // TrackStock is kept only for Goods. A Service sent with TrackStock true is stored
            // untracked, and its opening stock is then skipped.
            var product = new Product
            {
                BusinessId = request.BusinessId,
                Name = request.Name.Trim(),
                Sku = skuValue,
                ProductType = request.ProductType,
                BaseUnitId = request.BaseUnitId,
                HsnSacCode = request.HsnSacCode?.Trim(),
                GstRatePercent = request.GstRatePercent,
                CessRatePercent = request.CessRatePercent,
                PurchasePrice = request.PurchasePrice,
                SellingPrice = request.SellingPrice,
                WholesalePrice = request.WholesalePrice,
                Mrp = request.Mrp,
                IsTaxInclusive = request.IsTaxInclusive,
                MinimumStockLevel = request.MinimumStockLevel,
                IsSalesTaxExempt = request.IsSalesTaxExempt,
                TrackStock = request.ProductType == ProductType.Goods && request.TrackStock,
                TrackBatches = request.TrackBatches,
                TrackExpiry = request.TrackExpiry,
                IsActive = true
            };

            _db.Products.Add(product);

            // A blank or whitespace barcode is ignored. A given one is trimmed and marked primary,
            // and it is linked through product.Id.
            if (!string.IsNullOrWhiteSpace(request.PrimaryBarcode))
            {
                _db.ProductBarcodes.Add(new ProductBarcode
                {
                    BusinessId = request.BusinessId,
                    ProductId = product.Id,
                    Barcode = request.PrimaryBarcode.Trim(),
                    IsPrimary = true
                });
            }

            // Saves the product and barcode before the stock steps so that their rows exist when
            // the batch, movement and journal refer to product.Id.
            await _db.SaveChangesAsync(ct);

            // If opening stock provided, record it as an opening movement (with a batch when batches are tracked)
            if (product.TrackStock && request.OpeningStockQty > 0m)
            {
                // Stays null when batches are not tracked, so the opening movement then carries no
                // batch.
                Guid? batchId = null;
                if (product.TrackBatches)
                {
                    // A blank batch number falls back to "OPN-001". The whole opening quantity is
                    // both received and available, and it is costed at the purchase price.
                    var batch = new StockBatch
                    {
                        BusinessId = request.BusinessId,
                        ProductId = product.Id,
                        WarehouseId = request.WarehouseId,
                        BatchNumber = string.IsNullOrWhiteSpace(request.OpeningBatchNumber) ? "OPN-001" : request.OpeningBatchNumber.Trim(),
                        ExpiryDate = request.OpeningExpiryDate,
                        PurchaseDate = DateOnly.FromDateTime(DateTime.Today),
                        PurchaseCost = request.PurchasePrice,
                        Mrp = request.Mrp,
                        SellingPrice = request.SellingPrice,
                        QuantityReceived = request.OpeningStockQty,
                        AvailableQuantity = request.OpeningStockQty,
                        Status = BatchStatus.Active
                    };
                    _db.StockBatches.Add(batch);
                    // Saved on its own before the movement so that the batch row exists when the
                    // movement refers to it by batchId.
                    await _db.SaveChangesAsync(ct);
                    batchId = batch.Id;
                }

                // The opening quantity is recorded at the purchase price as unit cost, with the
                // product id and SKU as its reference.
                var movement = await _inventory.RecordMovementAsync(new StockMovementRequest(
                    BusinessId: request.BusinessId,
                    BranchId: request.BranchId,
                    WarehouseId: request.WarehouseId,
                    ProductId: product.Id,
                    BatchId: batchId,
                    MovementType: StockMovementType.Opening,
                    QuantityInBaseUnits: request.OpeningStockQty,
                    UnitCost: request.PurchasePrice,
                    ReferenceType: "OpeningStock",
                    ReferenceId: product.Id,
                    ReferenceNumber: product.Sku,
                    Notes: "Initial opening stock"
                ), ct);

                // A journal is posted only when the engine reports a positive cost. Both lines
                // carry the same amount on opposite sides, so a TotalCost of 250 gives a debit of
                // 250 and a credit of 250.
                if (movement.TotalCost > 0m)
                {
                    // Post balanced journal
                    await _accounting.PostJournalEntryAsync(new PostJournalRequest(
                        BusinessId: request.BusinessId,
                        BranchId: request.BranchId,
                        FinancialYearId: request.FinancialYearId,
                        EntryDate: DateOnly.FromDateTime(DateTime.Today),
                        VoucherType: VoucherType.OpeningBalance,
                        Narration: $"Opening stock for {product.Name} ({product.Sku})",
                        Lines: new List<JournalLineRequest>
                        {
                            new("1200", movement.TotalCost, 0m), // Debit Inventory
                            new("3090", 0m, movement.TotalCost) // Credit Owner Capital
                        },
                        ReferenceType: "ProductOpeningStock",
                        ReferenceId: product.Id,
                        ReferenceNumber: product.Sku
                    ), ct);
                }
            }

            // Committed only after the product, barcode, batch, movement and journal have all
            // succeeded.
            await tx.CommitAsync(ct);
            return product;
        }
        finally
        {
            // Runs on success and on failure alike. When an exception skipped CommitAsync, the
            // transaction is disposed uncommitted.
            if (tx is not null) await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Overwrites the editable fields of an existing product and adds an audit entry, all in one
    /// SaveChangesAsync call.
    /// </summary>
    public async Task<Product> UpdateProductAsync(UpdateProductRequest request, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new DomainException("PROD_NAME_REQUIRED", "Product name is required.");

        // The check runs only when an actor is given. A null ActorUserId goes straight to the
        // update.
        if (request.ActorUserId.HasValue)
        {
            var user = await _db.Users
                .Include(u => u.Role)
                .FirstOrDefaultAsync(u => u.Id == request.ActorUserId.Value, ct);
            // An unknown user id counts as lacking the permission, so it also ends in
            // AUTH_FORBIDDEN.
            var hasEditProductPermission = user is not null &&
                await _db.RolePermissions.AnyAsync(
                    rp => rp.RoleId == user.RoleId && rp.Permission.Code == "Inventory.EditProduct",
                    ct);
            if (!hasEditProductPermission)
                throw new DomainException("AUTH_FORBIDDEN", "Only Administrators/Owners can edit product details or pricing.");
        }

        // The lookup is scoped to the business, so an id belonging to another business is reported
        // as not found.
        var product = await _db.Products
            .FirstOrDefaultAsync(p => p.Id == request.ProductId && p.BusinessId == request.BusinessId, ct)
            ?? throw new DomainException("PROD_NOT_FOUND", "Product not found.");

        // Captured before any field changes so that the audit text can show the before and after
        // values side by side.
        var oldValues = $"Price: {product.SellingPrice:N2}, Purchase: {product.PurchasePrice:N2}, GST: {product.GstRatePercent}%";

        // Sku, ProductType, CessRatePercent, the tracking flags, IsActive and barcodes are left
        // unchanged here.
        product.Name = request.Name.Trim();
        product.HsnSacCode = request.HsnSacCode?.Trim();
        product.GstRatePercent = request.GstRatePercent;
        product.PurchasePrice = request.PurchasePrice;
        product.SellingPrice = request.SellingPrice;
        product.WholesalePrice = request.WholesalePrice;
        product.Mrp = request.Mrp;
        product.MinimumStockLevel = request.MinimumStockLevel;
        product.IsTaxInclusive = request.IsTaxInclusive;
        product.UpdatedAtUtc = DateTime.UtcNow;

        // Added to the context only, so it is saved in the same SaveChangesAsync as the product
        // changes below.
        _db.AuditLogs.Add(new AuditLog
        {
            BusinessId = request.BusinessId,
            UserId = request.ActorUserId,
            Action = "ProductUpdated",
            EntityName = "Product",
            EntityId = product.Id.ToString(),
            Details = $"Updated '{product.Name}' ({product.Sku}). Old: [{oldValues}] -> New: [Price: {product.SellingPrice:N2}, Purchase: {product.PurchasePrice:N2}, GST: {product.GstRatePercent}%]"
        });

        await _db.SaveChangesAsync(ct);
        return product;
    }

    /// <summary>
    /// Lists active products of a business that match the query, each with its on-hand quantity in
    /// the given warehouse.
    /// </summary>
    public async Task<IReadOnlyList<ProductListItem>> SearchProductsAsync(Guid businessId, Guid warehouseId, string? query = null, CancellationToken ct = default)
    {
        var productsQuery = _db.Products
            .Include(p => p.BaseUnit)
            .Include(p => p.Barcodes)
            .Where(p => p.BusinessId == businessId && p.IsActive);

        if (!string.IsNullOrWhiteSpace(query))
        {
            // Both sides are lower-cased, so the match on name, SKU or any barcode substring
            // ignores case.
            var term = query.Trim().ToLower();
            productsQuery = productsQuery.Where(p => p.Name.ToLower().Contains(term) || p.Sku.ToLower().Contains(term) || p.Barcodes.Any(b => b.Barcode.ToLower().Contains(term)));
        }

        // At most 200 products are returned, ordered by name, and balances are fetched only for
        // those ids.
        var products = await productsQuery.OrderBy(p => p.Name).Take(200).ToListAsync(ct);

        var productIds = products.Select(p => p.Id).ToList();
        // The dictionary is keyed by product id, so it expects at most one balance row per product
        // in this warehouse, because ToDictionaryAsync throws on a repeated key.
        var balances = await _db.StockBalances
            .Where(b => b.WarehouseId == warehouseId && productIds.Contains(b.ProductId))
            .ToDictionaryAsync(b => b.ProductId, b => b.QuantityOnHand, ct);

        return products.Select(p =>
        {
            // Prefers the barcode marked primary and otherwise takes the first barcode. A product
            // with no barcodes gets null.
            var primaryBc = p.Barcodes.FirstOrDefault(b => b.IsPrimary)?.Barcode ?? p.Barcodes.FirstOrDefault()?.Barcode;
            // A missing base unit shows as "PCS", and a product with no balance row shows a
            // quantity of 0.
            return new ProductListItem(
                p.Id, p.Name, p.Sku, primaryBc,
                p.BaseUnit?.Code ?? "PCS",
                p.HsnSacCode, p.GstRatePercent,
                p.PurchasePrice, p.SellingPrice, p.Mrp,
                balances.GetValueOrDefault(p.Id, 0m),
                p.MinimumStockLevel,
                p.TrackBatches, p.TrackExpiry, p.IsActive);
        }).ToList();
    }

    /// <summary>
    /// Returns the first active product of the business whose barcode equals the trimmed code
    /// exactly, or whose SKU equals its upper-cased form, and null if none matches.
    /// </summary>
    public async Task<Product?> FindByBarcodeAsync(Guid businessId, string barcode, CancellationToken ct = default)
    {
        var code = barcode.Trim();
        return await _db.Products
            .Include(p => p.BaseUnit)
            .Include(p => p.Barcodes)
            .Where(p => p.BusinessId == businessId && p.IsActive)
            .Where(p => p.Barcodes.Any(b => b.Barcode == code) || p.Sku == code.ToUpper())
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Applies a signed quantity change through the inventory engine at the current average cost,
    /// posts a gain or loss journal, and records an audit entry, all inside one transaction.
    /// </summary>
    public async Task AdjustStockAsync(Guid businessId, Guid branchId, Guid warehouseId, Guid financialYearId, Guid productId, decimal deltaQuantityInBaseUnits, StockMovementType reasonType, string notes, Guid? userId = null, CancellationToken ct = default)
    {
        // A zero delta returns at once, before the notes and permission checks run.
        if (deltaQuantityInBaseUnits == 0m) return;

        if (string.IsNullOrWhiteSpace(notes))
            throw new DomainException("INV_ADJ_REASON_REQUIRED", "A reason/note is required for stock adjustments.");

        // Only users whose role holds Inventory.Adjust may adjust. An unknown user is refused, and
        // a null userId skips the check.
        if (userId.HasValue)
        {
            var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == userId.Value, ct);
            var hasAdjustPermission = user is not null &&
                await _db.RolePermissions.AnyAsync(
                    rp => rp.RoleId == user.RoleId && rp.Permission.Code == "Inventory.Adjust",
                    ct);
            if (!hasAdjustPermission)
                throw new DomainException("AUTH_FORBIDDEN", "Only Administrators/Owners can adjust stock quantities.");
        }

        var tx = await _db.BeginTransactionAsync(ct);
        try
        {
            // Current cost for adjustment
            var bal = await _inventory.GetStockBalanceAsync(warehouseId, productId, ct);
            // The current average cost is used as the unit cost. With no balance row it is 0, and
            // the journal step below is then skipped when the engine reports no positive cost.
            var currentCost = bal?.AverageCost ?? 0m;

            // The movement is not tied to a batch and carries the product id as its reference with
            // an empty reference number.
            var movement = await _inventory.RecordMovementAsync(new StockMovementRequest(
                BusinessId: businessId,
                BranchId: branchId,
                WarehouseId: warehouseId,
                ProductId: productId,
                BatchId: null,
                MovementType: reasonType,
                QuantityInBaseUnits: deltaQuantityInBaseUnits,
                UnitCost: currentCost,
                ReferenceType: "StockAdjustment",
                ReferenceId: productId,
                ReferenceNumber: string.Empty,
                Notes: notes,
                UserId: userId
            ), ct);

            if (movement.TotalCost > 0m)
            {
                var journalLines = new List<JournalLineRequest>();
                // The sign of the delta decides the direction. A +5 adjustment posts inventory
                // against the gain account, while -5 posts the loss account against inventory,
                // each at the same TotalCost.
                if (deltaQuantityInBaseUnits > 0m)
                {
                    // Increasing stock: Debit Inventory, Credit Inventory Adjustments (Gain) -> 4020
                    journalLines.Add(new JournalLineRequest("1200", movement.TotalCost, 0m));
                    journalLines.Add(new JournalLineRequest("4020", 0m, movement.TotalCost));
                }
                else
                {
                    // Decreasing stock: Debit Shrinkage/Loss -> 5200, Credit Inventory
                    journalLines.Add(new JournalLineRequest("5200", movement.TotalCost, 0m));
                    journalLines.Add(new JournalLineRequest("1200", 0m, movement.TotalCost));
                }

                // The journal refers to movement.Id, not the product, so each adjustment's posting
                // can be traced to its own movement.
                await _accounting.PostJournalEntryAsync(new PostJournalRequest(
                    BusinessId: businessId,
                    BranchId: branchId,
                    FinancialYearId: financialYearId,
                    EntryDate: DateOnly.FromDateTime(DateTime.Today),
                    VoucherType: VoucherType.StockAdjustment,
                    Narration: $"Stock adjustment ({reasonType}): {notes}",
                    Lines: journalLines,
                    ReferenceType: "StockAdjustment",
                    ReferenceId: movement.Id,
                    CreatedByUserId: userId
                ), ct);
            }

            // The audit entry is written whether or not a journal was posted, and it records the
            // signed delta.
            _db.AuditLogs.Add(new AuditLog
            {
                BusinessId = businessId,
                UserId = userId,
                Action = "StockAdjustment",
                EntityName = "Product",
                EntityId = productId.ToString(),
                Details = $"Adjusted by {deltaQuantityInBaseUnits} ({reasonType}). Notes: {notes}"
            });

            // The audit entry is saved before the commit, so it lands in the same transaction as
            // the movement and journal.
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }
        finally
        {
            if (tx is not null) await tx.DisposeAsync();
        }
    }
}
