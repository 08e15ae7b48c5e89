/*
 * Immutable result of an integrity check: journal and stock counts plus issue messages.
 */
namespace LannoLin.Application.Services;

public sealed record IntegrityCheckReport(
    bool IsHealthy,
    int CheckedJournals,
    int UnbalancedJournals,
    int CheckedStockBalances,
    int StockDiscrepancies,
    IReadOnlyList<string> Issues
);
