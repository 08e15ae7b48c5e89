namespace LannoLin.Application.Services;

/// <summary>
/// Aggregated reporting surface (dashboard + GSTR-3B + HSN summary).
///
/// Deliberately distinct from the per-feature report queries already scattered
/// through each service (stock balances, party balances, journal listings):
/// those are operational lookups tied to the action a user is doing; these are
/// period-aggregated, compliance/owner-facing roll-ups built for
/// the dashboard and filing exports.
/// </summary>
public interface IReportingService
{
    /// <summary>
    /// nearExpiryDays sets the window for expiring stock, as in GetNearExpiryBatchesAsync.
    /// </summary>
    Task<DashboardMetrics> GetDashboardMetricsAsync(Guid businessId, Guid warehouseId, DateOnly today, int nearExpiryDays, CancellationToken ct = default);

    /// <summary>
    /// GSTR-3B-shaped summary for a period.
    /// </summary>
    Task<Gstr3BSummary> GetGstr3BSummaryAsync(Guid businessId, DateOnly fromDate, DateOnly toDate, CancellationToken ct = default);

    /// <summary>
    /// HSN summary for a period, grouped by HSN code and GST rate.
    /// </summary>
    Task<IReadOnlyList<HsnSummaryRow>> GetHsnSummaryAsync(Guid businessId, DateOnly fromDate, DateOnly toDate, CancellationToken ct = default);

    /// <summary>
    /// US sales-tax analogue of <see cref="GetGstr3BSummaryAsync"/>: sales-tax
    /// liability for the period.
    /// </summary>
    Task<SalesTaxReport> GetSalesTaxReportAsync(Guid businessId, DateOnly fromDate, DateOnly toDate, CancellationToken ct = default);

    /// <summary>
    /// Cash/bank in vs out for a period.
    /// </summary>
    Task<CashFlowSummary> GetCashFlowSummaryAsync(Guid businessId, DateOnly fromDate, DateOnly toDate, CancellationToken ct = default);

    /// <summary>
    /// Outstanding receivables bucketed by days overdue.
    /// </summary>
    Task<IReadOnlyList<PartyAgeingRow>> GetReceivableAgeingAsync(Guid businessId, DateOnly asOfDate, CancellationToken ct = default);

    /// <summary>
    /// Shows which products move and which sit, for a warehouse and period.
    /// </summary>
    Task<IReadOnlyList<StockVelocityRow>> GetStockVelocityAsync(Guid businessId, Guid warehouseId, DateOnly fromDate, DateOnly toDate, CancellationToken ct = default);
}
