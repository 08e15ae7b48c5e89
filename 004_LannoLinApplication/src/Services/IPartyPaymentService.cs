namespace LannoLin.Application.Services;

/// <summary>
/// General cash/bank receipt from a customer and payment to a supplier against
/// OUTSTANDING BALANCE -- NOT tied to a single invoice. A receipt/bill that just
/// *records* money already settled at invoice-save time is a different operation
/// (SalesPayments/PurchasePayments) on the sales/purchase flows; conflating the
/// two would double-count.
/// </summary>
public interface IPartyPaymentService
{
    /// <summary>
    /// Settles against the party's outstanding balance rather than one invoice, so it must not also
    /// be recorded as a SalesPayment.
    /// </summary>
    Task<PartyPaymentResult> ReceiveFromCustomerAsync(PartyPaymentRequest request, CancellationToken ct = default);
    /// <summary>
    /// The supplier mirror of ReceiveFromCustomerAsync; it must not also be recorded as a
    /// PurchasePayment.
    /// </summary>
    Task<PartyPaymentResult> PayToSupplierAsync(PartyPaymentRequest request, CancellationToken ct = default);
    /// <summary>
    /// take caps the rows, default 50.
    /// </summary>
    Task<IReadOnlyList<PartyPaymentHistoryRow>> GetHistoryAsync(Guid businessId, Guid partyId, int take = 50, CancellationToken ct = default);
}
