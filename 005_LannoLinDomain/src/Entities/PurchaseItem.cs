/*
 * One line of a purchase invoice with product, unit, quantities, rate, discount, tax and line
 * figures, and optional batch and date details; every amount is stored and none is computed here.
 */
using LannoLin.Domain.Common;

namespace LannoLin.Domain.Entities;

public sealed class PurchaseItem : BaseEntity
{
    public Guid PurchaseInvoiceId { get; set; }
    public Guid ProductId { get; set; }
    public Guid UnitId { get; set; }
    public decimal Quantity { get; set; }
    public decimal FreeQuantity { get; set; }
    /// <summary>
    /// Entered and base quantities are both stored; nothing here converts one into the other.
    /// </summary>
    public decimal BaseQuantity { get; set; }
    public decimal FreeBaseQuantity { get; set; }
    public decimal PurchaseRate { get; set; }
    public decimal Mrp { get; set; }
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
    public decimal LineTotal { get; set; }
    public string? BatchNumber { get; set; }
    public DateOnly? ManufacturingDate { get; set; }
    public DateOnly? ExpiryDate { get; set; }
    /// <summary>
    /// Stays null until a batch row is linked; setting BatchNumber alone links nothing.
    /// </summary>
    public Guid? StockBatchId { get; set; }
    public PurchaseInvoice? PurchaseInvoice { get; set; }
    public Product? Product { get; set; }
}
