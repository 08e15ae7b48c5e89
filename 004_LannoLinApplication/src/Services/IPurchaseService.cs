/*
 * Declares finalizing a purchase and listing a business's recent purchases.
 */
using LannoLin.Domain.Entities;

namespace LannoLin.Application.Services;

public interface IPurchaseService
{
    /// <summary>Posts stock-in + supplier AP.</summary>
    Task<PurchaseInvoice> FinalizePurchaseAsync(CreatePurchaseRequest request, CancellationToken ct = default);
    /// <summary>
    /// Returns at most 100 rows unless take says otherwise.
    /// </summary>
    Task<IReadOnlyList<PurchaseInvoice>> GetRecentPurchasesAsync(Guid businessId, int take = 100, CancellationToken ct = default);
}
