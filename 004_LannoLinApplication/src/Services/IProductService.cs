/*
 * Declares product creation, update, warehouse-scoped search, barcode lookup and manual stock
 * adjustment for a business.
 */
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;

namespace LannoLin.Application.Services;

public interface IProductService
{
    Task<Product> CreateProductAsync(CreateProductRequest request, CancellationToken ct = default);
    Task<Product> UpdateProductAsync(UpdateProductRequest request, CancellationToken ct = default);
    /// <summary>
    /// Search needs a warehouse id as well as the business id and returns list items, not full
    /// products.
    /// </summary>
    Task<IReadOnlyList<ProductListItem>> SearchProductsAsync(Guid businessId, Guid warehouseId, string? query = null, CancellationToken ct = default);
    /// <summary>
    /// A null result means no product matched.
    /// </summary>
    Task<Product?> FindByBarcodeAsync(Guid businessId, string barcode, CancellationToken ct = default);
    /// <summary>
    /// The quantity is in base units and tagged with a movement type and optional notes.
    /// </summary>
    Task AdjustStockAsync(Guid businessId, Guid branchId, Guid warehouseId, Guid financialYearId, Guid productId, decimal deltaQuantityInBaseUnits, StockMovementType reasonType, string? notes, Guid? userId = null, CancellationToken ct = default);
}
