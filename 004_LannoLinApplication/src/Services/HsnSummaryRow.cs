namespace LannoLin.Application.Services;

/// <summary>One row in the HSN summary report — grouped by HSN code.</summary>
public sealed record HsnSummaryRow(
    string  HsnCode,
    decimal TotalQuantity,
    decimal TaxableValue,
    decimal CgstAmount,
    decimal SgstAmount,
    decimal IgstAmount,
    decimal CessAmount);
