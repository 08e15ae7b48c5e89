namespace LannoLin.Application.Services;

/// <summary>
/// One row in the sales tax report — all invoices that share the same
/// tax rate / jurisdiction in the queried date range.
/// </summary>
public sealed record SalesTaxReportRow(
    string   Jurisdiction,
    decimal  RatePercent,
    int      InvoiceCount,
    decimal  GrossSales,
    decimal  ExemptSales,
    decimal  TaxableSales,
    decimal  StateTax,
    decimal  CountyTax,
    decimal  CityTax,
    decimal  SpecialTax,
    decimal  TotalTax);

/// <summary>Aggregated result of a sales tax report for one date range.</summary>
public sealed record SalesTaxReport(
    DateOnly                   FromDate,
    DateOnly                   ToDate,
    IReadOnlyList<SalesTaxReportRow> Rows)
{
    /// <summary>
    /// Recomputed from Rows on every access, with no caching. An empty Rows list gives zero. Each
    /// row's values are summed exactly as stored, so a total matches the sum of the displayed rows.
    /// </summary>
    public decimal GrossSales   => Rows.Sum(r => r.GrossSales);
    public decimal ExemptSales  => Rows.Sum(r => r.ExemptSales);
    public decimal TaxableSales => Rows.Sum(r => r.TaxableSales);
    public decimal TotalTax     => Rows.Sum(r => r.TotalTax);
}
