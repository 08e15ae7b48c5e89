using Microsoft.EntityFrameworkCore;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;

namespace LannoLin.Application.Services;

/// <summary>
/// Input record for creating a product.
/// </summary>
public sealed record CreateProductRequest(
    Guid BusinessId,
    Guid BranchId,
    Guid WarehouseId,
    Guid FinancialYearId,
    string Name,
    string Sku,
    string PrimaryBarcode,
    ProductType ProductType,
    Guid BaseUnitId,
    string? HsnSacCode,
    decimal GstRatePercent,
    decimal CessRatePercent,
    decimal PurchasePrice,
    decimal SellingPrice,
    decimal WholesalePrice,
    decimal Mrp,
    bool IsTaxInclusive,
    decimal MinimumStockLevel,
    bool TrackStock,
    bool TrackBatches,
    bool TrackExpiry,
    decimal OpeningStockQty = 0,
    string? OpeningBatchNumber = null,
    DateOnly? OpeningExpiryDate = null,
    bool IsSalesTaxExempt = false);
