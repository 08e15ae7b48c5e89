/*
 * One payment against one sales invoice, scoped to a business; it carries its own customer id,
 * mode, amount and an optional journal entry link.
 */
using LannoLin.Domain.Common;
using LannoLin.Domain.Enums;

namespace LannoLin.Domain.Entities;

public sealed class SalesPayment : BusinessScopedEntity
{
    public Guid SalesInvoiceId { get; set; }
    public Guid CustomerId { get; set; }
    public DateOnly PaymentDate { get; set; }
    public PaymentMode PaymentMode { get; set; }
    public decimal Amount { get; set; }
    public string? ReferenceNumber { get; set; }
    public string? Notes { get; set; }
    public Guid? JournalEntryId { get; set; }
    public SalesInvoice? SalesInvoice { get; set; }
}
