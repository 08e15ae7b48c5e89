/*
 * Pins the two tax engines' arithmetic with worked amounts: GST lines split into CGST and SGST or
 * IGST, inclusive back-calculation, rupee round-off and GSTIN checks, then US sales tax over
 * invoices with exempt lines, rate components and cent rounding, plus EIN and ZIP formats. Both
 * engines are built directly with new, with no services or database.
 */
using LannoLin.Application.Engines;
using Xunit;

namespace LannoLin.Tests;

public sealed class GstTaxEngineTests
{
    private readonly GstEngine _gst = new();

    [Fact]
    public void IntraStateSplitsIntoEqualCgstAndSgst()
    {
        // Two at 500 gives 1000, the 10 percent discount takes 100, and 18 percent of the 900 left
        // is 162, split into 81 CGST and 81 SGST for a total of 1062.
        var r = _gst.CalculateLine(new GstLineInput(2, 500m, 10, 18, 0, IsTaxInclusive: false, IsGstApplicable: true, IsInterState: false));
        Assert.Equal((1000m, 100m, 900m), (r.GrossAmount, r.DiscountAmount, r.TaxableAmount));
        Assert.Equal((81m, 81m, 0m), (r.CgstAmount, r.SgstAmount, r.IgstAmount));
        Assert.Equal(1062m, r.LineTotal);
    }

    [Fact]
    public void InterStateChargesIgstOnly()
    {
        var r = _gst.CalculateLine(new GstLineInput(1, 1000m, 0, 12, 0, false, true, IsInterState: true));
        Assert.Equal((0m, 0m, 120m), (r.CgstAmount, r.SgstAmount, r.IgstAmount));
        Assert.Equal(1120m, r.LineTotal);
    }

    [Fact]
    public void TaxInclusivePriceIsBackCalculatedAndKeepsItsTotal()
    {
        // 118 holding 18 percent tax backs out to a taxable 100 and 18 of tax, so the line total
        // stays 118.
        var r = _gst.CalculateLine(new GstLineInput(1, 118m, 0, 18, 0, IsTaxInclusive: true, true, false));
        Assert.Equal((100m, 9m, 9m, 118m), (r.TaxableAmount, r.CgstAmount, r.SgstAmount, r.LineTotal));

        var odd = _gst.CalculateLine(new GstLineInput(1, 100m, 0, 18, 1, true, true, false));
        Assert.Equal(100m, odd.LineTotal);
        // The inclusive price must stay the line total and split exactly into taxable plus tax,
        // whatever rounding happens.
        Assert.Equal(odd.LineTotal, odd.TaxableAmount + odd.TotalTaxAmount);
    }

    [Theory]
    [InlineData(100.49, 100, -0.49)]
    [InlineData(100.50, 101, 0.50)]
    [InlineData(99.99, 100, 0.01)]
    public void RoundOffGoesToTheNearestRupee(decimal exact, decimal rounded, decimal roundOff)
    {
        // The round-off is the rounded total minus the exact one, and 100.50 goes up to 101, so a
        // half rupee rounds away from zero.
        Assert.Equal(roundOff, _gst.CalculateRoundOff(exact, out var total));
        Assert.Equal(rounded, total);
    }

    /// <summary>
    /// The third case differs from the first in one character and is refused; a refused GSTIN
    /// yields no state code.
    /// </summary>
    [Theory]
    [InlineData("27AAPFU0939F1ZV", "27")]
    [InlineData(" 29aabcu9603r1zm ", "29")]
    [InlineData("27AAPFU0939F1XV", null)]
    [InlineData("7AAPFU0939F1ZV", null)]
    [InlineData("", null)]
    public void GstinIsCheckedAndGivesItsStateCode(string gstin, string? stateCode)
    {
        Assert.Equal(stateCode is not null, _gst.IsValidGstin(gstin));
        Assert.Equal(stateCode, _gst.ExtractStateCodeFromGstin(gstin));
    }
}

public sealed class UsSalesTaxEngineTests
{
    private readonly UsSalesTaxEngine _engine = new();
    private static readonly SalesTaxRates Austin = new(6.25m, 0m, 1m, 1m);

    [Fact]
    public void TaxableLinesAreTaxedAtTheCombinedRate()
    {
        var r = _engine.CalculateInvoice([new(100m, true), new(50m, true)], Austin, exemptSale: false);
        Assert.Equal(8.25m, r.RatePercent);
        // 150 at 8.25 percent is 12.375, which rounds to 12.38, and the per-line taxes must still
        // add to that rounded figure.
        Assert.Equal((150m, 0m, 12.38m), (r.TaxableAmount, r.ExemptAmount, r.TotalTax));
        Assert.Equal(r.TotalTax, r.Lines.Sum(l => l.TaxAmount));
        Assert.Equal(162.38m, r.Lines.Sum(l => l.LineTotal));
    }

    [Fact]
    public void ExemptLinesCarryNoTax()
    {
        var r = _engine.CalculateInvoice([new(100m, true), new(40m, false)], Austin, false);
        Assert.Equal((100m, 40m, 8.25m), (r.TaxableAmount, r.ExemptAmount, r.TotalTax));
        Assert.Equal((false, 0m, 40m), (r.Lines[1].IsTaxable, r.Lines[1].TaxAmount, r.Lines[1].LineTotal));
    }

    [Fact]
    public void ExemptSaleCarriesNoTaxAtAll()
    {
        var r = _engine.CalculateInvoice([new(100m, true), new(40m, false)], Austin, exemptSale: true);
        Assert.Equal((0m, 140m, 0m), (r.TaxableAmount, r.ExemptAmount, r.TotalTax));
        Assert.All(r.Lines, l => Assert.Equal((false, 0m), (l.IsTaxable, l.TaxAmount)));
    }

    [Fact]
    public void ComponentsAndLinesAddUpToTheRoundedTotal()
    {
        // Each 3.33 line taxed alone at 6.375 percent rounds to 0.21, three of which make 0.63,
        // yet the 9.99 total gives 0.64, so lines and components must absorb the extra cent.
        var r = _engine.CalculateInvoice([new(3.33m, true), new(3.33m, true), new(3.33m, true)],
            new SalesTaxRates(4.125m, 1.125m, 1.125m, 0m), false);
        Assert.Equal(0.64m, r.TotalTax);
        Assert.Equal(r.TotalTax, r.StateTax + r.CountyTax + r.CityTax + r.SpecialTax);
        Assert.Equal(0m, r.SpecialTax);
        Assert.Equal(r.TotalTax, r.Lines.Sum(l => l.TaxAmount));
    }

    /// <summary>
    /// Nine digits pass with or without a dash after the second; a dash elsewhere, eight digits,
    /// letters or null fail.
    /// </summary>
    [Theory]
    [InlineData("12-3456789", true)]
    [InlineData("123456789", true)]
    [InlineData("123-456789", false)]
    [InlineData("12-345678", false)]
    [InlineData("AB-3456789", false)]
    [InlineData(null, false)]
    public void EinIsNineDigits(string? ein, bool valid) => Assert.Equal(valid, _engine.IsValidEin(ein));

    /// <summary>
    /// Five digits, or five plus a dash and four, pass; nine digits run together, a short suffix or
    /// an empty string fail.
    /// </summary>
    [Theory]
    [InlineData("78701", true)]
    [InlineData("78701-1234", true)]
    [InlineData("7870", false)]
    [InlineData("78701-12", false)]
    [InlineData("787011234", false)]
    [InlineData("", false)]
    public void ZipIsFiveDigitsOrZipPlusFour(string? zip, bool valid) => Assert.Equal(valid, _engine.IsValidZip(zip));
}
