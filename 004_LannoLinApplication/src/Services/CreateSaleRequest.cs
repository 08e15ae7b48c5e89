/*
 * Immutable positional record holding the header values, payment details and line items needed to
 * create a sales document.
 */
using LannoLin.Domain.Enums;

namespace LannoLin.Application.Services;

/// <summary>
/// The last four parameters are optional: omitted, the user and tax jurisdiction stay null and the
/// sale is not tax-exempt.
/// </summary>
public sealed record CreateSaleRequest(
    Guid BusinessId,
    Guid BranchId,
    Guid WarehouseId,
    Guid FinancialYearId,
    Guid CustomerId,
    SalesDocumentType DocumentType,
    DateOnly InvoiceDate,
    DateOnly? DueDate,
    decimal AdditionalCharges,
    decimal PaidAmount,
    PaymentMode PaymentMode,
    string? Notes,
    IReadOnlyList<SalesLineInput> Items,
    Guid? UserId = null,
    Guid? SalesTaxJurisdictionId = null,
    bool IsTaxExemptSale = false,
    string? TaxExemptionCertificate = null);
