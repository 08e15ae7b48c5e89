using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;

namespace LannoLin.Application.Services;

/// <summary>
/// Credit/return flows: sales return, purchase return, expense.
/// </summary>
public interface IReturnsAndVouchersService
{
    /// <summary>
    /// Sales return against a previously finalized sale, refunded through
    /// <paramref name="refundMode"/>.
    /// </summary>
    Task<SalesInvoice> CreateSalesReturnAsync(
        Guid originalInvoiceId, IReadOnlyList<ReturnLineInput> items, string reason, PaymentMode refundMode,
        Guid? userId = null, CancellationToken ct = default);

    /// <summary>
    /// Mirrors CreateSalesReturnAsync on the purchase side and takes no refund mode.
    /// </summary>
    Task<PurchaseInvoice> CreatePurchaseReturnAsync(
        Guid originalPurchaseId, IReadOnlyList<ReturnLineInput> items, string reason,
        Guid? userId = null, CancellationToken ct = default);

    /// <summary>
    /// Posts straight to the journal as a voucher; paymentMode decides whether cash or bank is
    /// credited.
    /// </summary>
    Task<JournalEntry> PostExpenseVoucherAsync(
        Guid businessId, Guid branchId, Guid financialYearId, DateOnly date,
        decimal amount, PaymentMode paymentMode, string narration, Guid? userId = null, CancellationToken ct = default);

    /// <summary>
    /// take caps the list, default 50.
    /// </summary>
    Task<IReadOnlyList<JournalEntry>> GetRecentJournalEntriesAsync(Guid businessId, int take = 50, CancellationToken ct = default);
}
