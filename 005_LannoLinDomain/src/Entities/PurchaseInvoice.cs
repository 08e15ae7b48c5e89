/*
 * Header of a purchase document with supplier, branch, warehouse, year, numbers and dates, charge,
 * discount, tax and total figures, paid and balance amounts, an optional journal link and its
 * PurchaseItem lines; every total is a stored value that nothing here recomputes from Items.
 */
using LannoLin.Domain.Common;
using LannoLin.Domain.Enums;

namespace LannoLin.Domain.Entities;

public sealed class PurchaseInvoice : BusinessScopedEntity
{
    /// <summary>
    /// New documents start as a purchase invoice in Draft status.
    /// </summary>
    public PurchaseDocumentType DocumentType { get; set; } = PurchaseDocumentType.PurchaseInvoice;
    public DocumentStatus Status { get; set; } = DocumentStatus.Draft;
    public Guid BranchId { get; set; }
    public Guid WarehouseId { get; set; }
    public Guid FinancialYearId { get; set; }
    public Guid SupplierId { get; set; }
    public string PurchaseNumber { get; set; } = string.Empty;
    public string SupplierInvoiceNumber { get; set; } = string.Empty;
    public DateOnly PurchaseDate { get; set; }
    public DateOnly? DueDate { get; set; }
    public string PlaceOfSupplyStateCode { get; set; } = string.Empty;
    /// <summary>
    /// Stored separately from PlaceOfSupplyStateCode; nothing here derives one from the other.
    /// </summary>
    public bool IsInterState { get; set; }
    public decimal FreightCharges { get; set; }
    public decimal OtherCharges { get; set; }
    public decimal SubTotal { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxableAmount { get; set; }
    public decimal CgstAmount { get; set; }
    public decimal SgstAmount { get; set; }
    public decimal IgstAmount { get; set; }
    public decimal CessAmount { get; set; }
    public decimal RoundOffAmount { get; set; }
    public decimal GrandTotal { get; set; }
    public decimal PaidAmount { get; set; }
    /// <summary>
    /// This is its own field and is not computed here as GrandTotal minus PaidAmount.
    /// </summary>
    public decimal BalanceAmount { get; set; }
    public string? Notes { get; set; }
    public Guid? JournalEntryId { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public Supplier? Supplier { get; set; }
    public ICollection<PurchaseItem> Items { get; set; } = new List<PurchaseItem>();
}
