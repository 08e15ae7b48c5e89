/*
 * Defines the inputs for recording a supplier purchase: one header request holding business,
 * branch, warehouse, financial-year and supplier identifiers, plus a list of per-product lines
 * with quantities, rates and optional batch and date details.
 */
using Microsoft.EntityFrameworkCore;
using LannoLin.Domain.Common;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;

namespace LannoLin.Application.Services;

/// <summary>Single line in a Purchase input payload.</summary>
public sealed record PurchaseLineInput(
    Guid ProductId, Guid UnitId,
    decimal Quantity,
    decimal FreeQuantity,
    decimal PurchaseRate,
    decimal Mrp,
    decimal DiscountPercent,
    string? BatchNumber = null,
    DateOnly? ManufacturingDate = null,
    DateOnly? ExpiryDate = null);

/// <summary>
/// Header for one supplier invoice, with its lines in Items; UserId is null unless a caller passes
/// it.
/// </summary>
public sealed record CreatePurchaseRequest(
    Guid BusinessId,
    Guid BranchId,
    Guid WarehouseId,
    Guid FinancialYearId,
    Guid SupplierId,
    string SupplierInvoiceNumber,
    DateOnly PurchaseDate,
    DateOnly? DueDate,
    decimal FreightCharges,
    decimal OtherCharges,
    decimal PaidAmount,
    PaymentMode PaymentMode,
    string? Notes,
    IReadOnlyList<PurchaseLineInput> Items,
    Guid? UserId = null);
