/*
 * Sales document records: the invoice header holds totals, both GST and sales-tax breakdowns,
 * payment balances and links to its journal entry and customer. It owns its line items and
 * payments through collections that start empty. Each item points back by SalesInvoiceId and
 * carries its own per-line tax, total, cost and optional batch fields. Nothing here computes the
 * totals; they are plain settable values that other code must fill and keep consistent with the
 * items.
 */
using LannoLin.Domain.Common;
using LannoLin.Domain.Enums;

namespace LannoLin.Domain.Entities;

public sealed class SalesInvoice : BusinessScopedEntity
{
    /// <summary>
    /// A new invoice starts as a tax invoice in Draft status unless the caller sets otherwise.
    /// </summary>
    public SalesDocumentType DocumentType { get; set; } = SalesDocumentType.TaxInvoice;
    public DocumentStatus Status { get; set; } = DocumentStatus.Draft;
    public Guid BranchId { get; set; }
    public Guid WarehouseId { get; set; }
    public Guid FinancialYearId { get; set; }
    public Guid CustomerId { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public DateOnly InvoiceDate { get; set; }
    public DateOnly? DueDate { get; set; }
    public bool IsInterState { get; set; }
    public string PlaceOfSupplyStateCode { get; set; } = string.Empty;
    public bool IsB2B { get; set; }
    public string? CustomerGstin { get; set; }
    public decimal SubTotal { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal AdditionalCharges { get; set; }
    public decimal TaxableAmount { get; set; }
    /// <summary>
    /// These are GST split columns; the sales-tax fields below sit beside them on the same record,
    /// so one type can hold either regime's figures.
    /// </summary>
    public decimal CgstAmount { get; set; }
    public decimal SgstAmount { get; set; }
    public decimal IgstAmount { get; set; }
    public decimal CessAmount { get; set; }
    public decimal RoundOffAmount { get; set; }
    public Guid? SalesTaxJurisdictionId { get; set; }
    public string? SalesTaxJurisdictionName { get; set; }
    /// <summary>
    /// The rate and jurisdiction name are stored on the invoice itself rather than read through
    /// SalesTaxJurisdictionId, so later edits to the jurisdiction record do not change them here.
    /// </summary>
    public decimal SalesTaxRatePercent { get; set; }
    public decimal SalesTaxAmount { get; set; }
    public decimal StateTaxAmount { get; set; }
    public decimal CountyTaxAmount { get; set; }
    public decimal CityTaxAmount { get; set; }
    public decimal SpecialTaxAmount { get; set; }
    public decimal ExemptSalesAmount { get; set; }
    public bool IsTaxExemptSale { get; set; }
    public string? TaxExemptionCertificate { get; set; }
    public decimal GrandTotal { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal BalanceAmount { get; set; }
    public decimal TotalCogs { get; set; }
    public string? Notes { get; set; }
    public string? CancellationReason { get; set; }
    public Guid? OriginalInvoiceId { get; set; }
    public Guid? JournalEntryId { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public Customer? Customer { get; set; }
    /// <summary>
    /// Both collections start as empty lists, so a new invoice can be iterated or added to without
    /// a null check.
    /// </summary>
    public ICollection<SalesItem> Items { get; set; } = new List<SalesItem>();
    public ICollection<SalesPayment> Payments { get; set; } = new List<SalesPayment>();
}

/// <summary>
/// SalesItem derives from BaseEntity, not BusinessScopedEntity, so a line has no BusinessId and
/// belongs to a business only through its invoice.
/// </summary>
public sealed class SalesItem : BaseEntity
{
    public Guid SalesInvoiceId { get; set; }
    public Guid ProductId { get; set; }
    public Guid UnitId { get; set; }
    public decimal Quantity { get; set; }
    public decimal BaseQuantity { get; set; }
    public decimal UnitPrice { get; set; }
    public bool IsTaxInclusive { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal DiscountAmount { get; set; }
    public string? HsnSacCode { get; set; }
    public decimal GstRatePercent { get; set; }
    public decimal CessRatePercent { get; set; }
    public decimal TaxableAmount { get; set; }
    public decimal CgstAmount { get; set; }
    public decimal SgstAmount { get; set; }
    public decimal IgstAmount { get; set; }
    public decimal CessAmount { get; set; }
    public bool IsSalesTaxable { get; set; }
    public decimal SalesTaxAmount { get; set; }
    public decimal LineTotal { get; set; }
    public decimal CogsAmount { get; set; }
    public Guid? StockBatchId { get; set; }
    public string? BatchNumber { get; set; }
    public bool WasBatchOverridden { get; set; }
    public string? BatchOverrideReason { get; set; }
    public SalesInvoice? SalesInvoice { get; set; }
    public Product? Product { get; set; }
    public StockBatch? StockBatch { get; set; }
}
