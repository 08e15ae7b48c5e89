using LannoLin.Domain.Entities;

namespace LannoLin.Application.Services;

/// <summary>
/// Sales posting + hold-bill.
///
/// FinalizeSaleAsync posts a complete sale; HoldSaleAsync parks a sale so it
/// can be finalized later.
/// </summary>
public interface ISalesService
{
    /// <summary>
    /// Posts the complete sale; HoldSaleAsync takes the same request without finalizing.
    /// </summary>
    Task<SalesInvoice> FinalizeSaleAsync(CreateSaleRequest request, CancellationToken ct = default);

    /// <summary>
    /// Parks a sale so it can be finalized later.
    /// </summary>
    Task<SalesInvoice> HoldSaleAsync(CreateSaleRequest request, CancellationToken ct = default);

    /// <summary>
    /// Lists parked sales that can be finalized later.
    /// </summary>
    Task<IReadOnlyList<SalesInvoice>> GetHeldSalesAsync(Guid businessId, CancellationToken ct = default);
    /// <summary>
    /// Removes a parked sale.
    /// </summary>
    Task DeleteHeldSaleAsync(Guid heldInvoiceId, CancellationToken ct = default);

    /// <summary>
    /// Cancels a sales invoice.
    /// </summary>
    Task<SalesInvoice> CancelSaleAsync(Guid salesInvoiceId, string reason, Guid? userId = null, CancellationToken ct = default);

    /// <summary>
    /// take caps the list, default 100.
    /// </summary>
    Task<IReadOnlyList<SalesInvoice>> GetRecentSalesAsync(Guid businessId, int take = 100, CancellationToken ct = default);
    /// <summary>
    /// Null when the invoice is not found.
    /// </summary>
    Task<SalesInvoice?> GetSaleWithDetailsAsync(Guid salesInvoiceId, CancellationToken ct = default);
}
