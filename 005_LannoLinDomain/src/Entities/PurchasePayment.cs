/*
 * One dated payment against a purchase invoice and its supplier; nothing here checks Amount
 * against the invoice's balance.
 */
using LannoLin.Domain.Common;
using LannoLin.Domain.Enums;

namespace LannoLin.Domain.Entities;

public sealed class PurchasePayment : BusinessScopedEntity
{
    public Guid PurchaseInvoiceId { get; set; }
    public Guid SupplierId { get; set; }
    public DateOnly PaymentDate { get; set; }
    public PaymentMode PaymentMode { get; set; }
    public decimal Amount { get; set; }
    public string? Notes { get; set; }
}
