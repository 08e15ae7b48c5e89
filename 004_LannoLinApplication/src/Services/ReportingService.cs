/*
 * Declares immutable records, with value-based equality, that carry report rows and dashboard and
 * tax totals.
 */
namespace LannoLin.Application.Services;

/// <summary>
/// TotalOutstanding is its own field, so nothing in the record ties it to the three age bands.
/// </summary>
public sealed record PartyAgeingRow(string PartyName, string PartyType, decimal Current0To30, decimal Days31To60, decimal Days61Plus, decimal TotalOutstanding);

/// <summary>
/// VelocityCategory is free text, and no allowed values are defined here.
/// </summary>
public sealed record StockVelocityRow(string Sku, string ProductName, decimal StockOnHand, decimal UnitsSoldInPeriod, string VelocityCategory);

public sealed record DashboardMetrics(decimal TodaySales, decimal MonthSales, decimal TodayPurchases, decimal TotalReceivables, decimal TotalPayables, decimal TotalInventoryValue, int LowStockCount, int NearExpiryCount);

/// <summary>
/// FromDate and ToDate mark the period, and output and input amounts are kept separately for each
/// tax head.
/// </summary>
public sealed record Gstr3BSummary(DateOnly FromDate, DateOnly ToDate, decimal OutwardTaxableValue, decimal OutputCgst, decimal OutputSgst, decimal OutputIgst, decimal OutputCess, decimal InwardTaxableValue, decimal InputCgst, decimal InputSgst, decimal InputIgst, decimal InputCess, decimal NetTaxPayable);
