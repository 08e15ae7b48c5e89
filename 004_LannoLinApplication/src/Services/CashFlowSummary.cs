namespace LannoLin.Application.Services;

/// <summary>
/// Summary model of operating cash flows for a date range.
/// </summary>
/// <param name="FromDate">Start date.</param>
/// <param name="ToDate">End date.</param>
/// <param name="CashInflows">Total cash inflows.</param>
/// <param name="CashOutflows">Total cash outflows.</param>
/// <param name="NetCashFlow">Net inflows - outflows.</param>
/// <param name="ClosingCashAndBank">Closing total cash and bank balance.</param>
public sealed record CashFlowSummary(DateOnly FromDate, DateOnly ToDate, decimal CashInflows, decimal CashOutflows, decimal NetCashFlow, decimal ClosingCashAndBank);
