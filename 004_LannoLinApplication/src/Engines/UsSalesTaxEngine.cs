/*
 * Computes US sales tax for an invoice: sums the net amounts of taxed lines, applies the combined
 * rate once, then splits that total into state, county, city and special parts and across the
 * taxed lines. Every figure is rounded to the given precision with halves away from zero. EIN and
 * ZIP checks are pattern matches on trimmed text.
 */
using System.Text.RegularExpressions;

namespace LannoLin.Application.Engines;

public sealed record SalesTaxLineResult(bool IsTaxable, decimal TaxAmount, decimal LineTotal);

/// <summary>Lines come back in input order; with an exempt sale every line counts as exempt.</summary>
public sealed record SalesTaxResult(
    decimal RatePercent, decimal TaxableAmount, decimal ExemptAmount,
    decimal StateTax, decimal CountyTax, decimal CityTax, decimal SpecialTax, decimal TotalTax,
    IReadOnlyList<SalesTaxLineResult> Lines);

public sealed partial class UsSalesTaxEngine : ISalesTaxEngine
{
    /// <summary>
    /// Two digits, an optional hyphen, then seven digits.
    /// </summary>
    [GeneratedRegex(@"^[0-9]{2}-?[0-9]{7}$")]
    private static partial Regex EinRegex();

    /// <summary>
    /// Five digits, optionally followed by a hyphen and four more.
    /// </summary>
    [GeneratedRegex(@"^[0-9]{5}(-[0-9]{4})?$")]
    private static partial Regex ZipRegex();

    public SalesTaxResult CalculateInvoice(IReadOnlyList<SalesTaxLineInput> lines, SalesTaxRates rates, bool exemptSale, int precision = 2)
    {
        decimal Tax(decimal amount, decimal percent) => Math.Round(amount * percent / 100m, precision, MidpointRounding.AwayFromZero);
        bool Taxed(SalesTaxLineInput l) => l.IsTaxable && !exemptSale;

        var taxable = lines.Where(Taxed).Sum(l => l.NetAmount);
        var total = Tax(taxable, rates.CombinedPercent);

        // Components and lines are each rounded; the last non-zero component and the last taxed
        // line take the remainder so both add up to the total exactly.
        decimal[] percents = [rates.StatePercent, rates.CountyPercent, rates.CityPercent, rates.SpecialPercent];
        var parts = percents.Select(p => Tax(taxable, p)).ToArray();
        var lastPart = Array.FindLastIndex(percents, p => p != 0);
        // When every component rate is zero, the parts keep their rounded values with no
        // adjustment.
        if (lastPart >= 0) parts[lastPart] += total - parts.Sum();

        // This is -1 when there are no lines or none is taxed, so no line takes a remainder.
        var lastTaxed = lines.Select((l, i) => Taxed(l) ? i : -1).DefaultIfEmpty(-1).Max();
        var remaining = total;
        var results = lines.Select((l, i) =>
        {
            // At 8.25% on three taxed lines of 10.00, the total is 2.475, rounded to 2.48; the
            // first two lines get 0.83 each and the last takes the remaining 0.82.
            var tax = !Taxed(l) ? 0m : i == lastTaxed ? remaining : Tax(l.NetAmount, rates.CombinedPercent);
            remaining -= tax;
            return new SalesTaxLineResult(Taxed(l), tax, l.NetAmount + tax);
        }).ToList();

        // ExemptAmount covers every untaxed line, including all lines of an exempt sale.
        return new SalesTaxResult(rates.CombinedPercent, taxable, lines.Sum(l => l.NetAmount) - taxable,
            parts[0], parts[1], parts[2], parts[3], total, results);
    }

    public bool IsValidEin(string? ein) => ein is not null && EinRegex().IsMatch(ein.Trim());

    public bool IsValidZip(string? zip) => zip is not null && ZipRegex().IsMatch(zip.Trim());
}
