/*
 * Immutable records carry profit-and-loss totals for a date range and balance-sheet totals as of
 * one date.
 */
namespace LannoLin.Application.Engines;

public sealed record ProfitAndLossReport(
    DateOnly FromDate,
    DateOnly ToDate,
    decimal TotalRevenue,
    decimal TotalCostOfGoodsSold,
    decimal GrossProfit,
    decimal TotalOperatingExpenses,
    decimal NetProfit
);

/// <summary>
/// IsBalanced is a stored flag; nothing here computes it.
/// </summary>
public sealed record BalanceSheetReport(
    DateOnly AsOfDate,
    decimal TotalAssets,
    decimal TotalLiabilities,
    decimal TotalEquity,
    decimal CurrentPeriodNetProfit,
    bool IsBalanced
);
