using System.Text.RegularExpressions;

namespace LannoLin.Application.Engines;

/// <summary>
/// Concrete implementation of the GST tax calculation and reconciliation engine.
/// This engine handles inclusive vs exclusive pricing models, discount allocation preceding tax,
/// rounding behaviors, and CGST/SGST/IGST/Cess breakdowns as legally required in India.
/// </summary>
public sealed partial class GstEngine : IGstEngine
{
    /// <summary>
    /// Two digits, five letters, four digits, a letter, a character from 1-9 or A-Z, a literal Z,
    /// then one more digit or letter.
    /// </summary>
    [GeneratedRegex("^[0-9]{2}[A-Z]{5}[0-9]{4}[A-Z]{1}[1-9A-Z]{1}Z[0-9A-Z]{1}$", RegexOptions.Compiled)]
    private static partial Regex GstinRegex();

    /// <inheritdoc />
    public GstLineResult CalculateLine(GstLineInput input)
    {
        // Validate inputs
        if (input.Quantity < 0)
            throw new ArgumentOutOfRangeException(nameof(input.Quantity));
        if (input.UnitPrice < 0)
            throw new ArgumentOutOfRangeException(nameof(input.UnitPrice));
        if (input.DiscountPercent < 0 || input.DiscountPercent > 100)
            throw new ArgumentOutOfRangeException(nameof(input.DiscountPercent));

        int precision = input.Precision;

        // Step 1: Gross = Quantity × UnitPrice
        decimal gross = Round(input.Quantity * input.UnitPrice, precision);

        // Step 2: DiscountAmount = Gross × DiscountPercent / 100
        decimal discountAmount = Round(gross * input.DiscountPercent / 100m, precision);

        // Step 3: GrossAfterDiscount = Gross − DiscountAmount
        decimal grossAfterDiscount = gross - discountAmount;

        // Early return if GST is exempt or zero
        if (!input.IsGstApplicable || (input.GstRatePercent == 0 && input.CessRatePercent == 0))
        {
            // Taxable equals the discounted gross even for tax-inclusive prices, since there is no
            // tax to strip out.
            return new GstLineResult(
                GrossAmount: gross,
                DiscountAmount: discountAmount,
                TaxableAmount: grossAfterDiscount,
                CgstAmount: 0m,
                SgstAmount: 0m,
                IgstAmount: 0m,
                CessAmount: 0m,
                TotalTaxAmount: 0m,
                LineTotal: grossAfterDiscount
            );
        }

        decimal totalGstCessPercent = input.GstRatePercent + input.CessRatePercent;
        decimal taxableAmount;

        if (input.IsTaxInclusive)
        {
            // Step 4a (Inclusive): Taxable = InclusiveAfterDiscount / (1 + (GstRate + Cess) / 100)
            taxableAmount = Round(grossAfterDiscount / (1m + totalGstCessPercent / 100m), precision);
        }
        else
        {
            // Step 4b (Exclusive): Taxable = GrossAfterDiscount
            taxableAmount = grossAfterDiscount;
        }

        decimal cgstAmount = 0m;
        decimal sgstAmount = 0m;
        decimal igstAmount = 0m;

        // Step 5: Tax Component Split
        if (input.IsInterState)
        {
            // Inter-State: IGST = Taxable × GstRate / 100
            igstAmount = Round(taxableAmount * input.GstRatePercent / 100m, precision);
        }
        else
        {
            // Intra-State: CGST & SGST = Taxable × (GstRate / 2) / 100
            decimal halfGstRate = input.GstRatePercent / 2m;
            // Each half is rounded separately, so CGST and SGST are always equal and their sum can
            // differ by a paisa from one rounding of the full rate.
            cgstAmount = Round(taxableAmount * halfGstRate / 100m, precision);
            sgstAmount = Round(taxableAmount * halfGstRate / 100m, precision);
        }

        // Step 6: CessAmount = Taxable × CessRate / 100
        decimal cessAmount = Round(taxableAmount * input.CessRatePercent / 100m, precision);

        // Step 7: TotalTax = CGST + SGST + IGST + Cess
        decimal totalTax = cgstAmount + sgstAmount + igstAmount + cessAmount;

        // Step 8: Line Total Derivation and Perfect Conservation Of Rounding
        decimal lineTotal = input.IsTaxInclusive ? grossAfterDiscount : taxableAmount + totalTax;

        // If inclusive, adjust taxable to exactly match leftover after taxes to prevent cent discrepancies
        if (input.IsTaxInclusive && (taxableAmount + totalTax) != lineTotal)
        {
            // Inclusive prices keep the line total equal to the discounted price, so rounding
            // slack lands in taxable. Example: 100.00 at 18% GST plus 1% cess gives taxable 84.03,
            // CGST 7.56, SGST 7.56, cess 0.84, tax 15.96, so taxable becomes 84.04.
            taxableAmount = lineTotal - totalTax;
        }

        return new GstLineResult(
            GrossAmount: gross,
            DiscountAmount: discountAmount,
            TaxableAmount: taxableAmount,
            CgstAmount: cgstAmount,
            SgstAmount: sgstAmount,
            IgstAmount: igstAmount,
            CessAmount: cessAmount,
            TotalTaxAmount: totalTax,
            LineTotal: lineTotal
        );
    }

    /// <inheritdoc />
    public decimal CalculateRoundOff(decimal exactTotal, out decimal roundedTotal)
    {
        // Midpoints move away from zero, so 100.50 becomes 101 and -100.50 becomes -101. The
        // result is rounded minus exact: 0.50 there.
        roundedTotal = Math.Round(exactTotal, 0, MidpointRounding.AwayFromZero);
        return roundedTotal - exactTotal;
    }

    /// <inheritdoc />
    public bool IsValidGstin(string gstin)
    {
        if (string.IsNullOrWhiteSpace(gstin))
            return false;

        // Lower-case and padded input still passes, because matching runs on the trimmed,
        // upper-cased copy.
        string normalized = gstin.Trim().ToUpperInvariant();
        return GstinRegex().IsMatch(normalized);
    }

    /// <inheritdoc />
    public string? ExtractStateCodeFromGstin(string gstin)
    {
        if (!IsValidGstin(gstin))
            return null;

        // The code is taken from the trimmed original string. The format allows only digits there,
        // so letter case does not matter.
        return gstin.Trim()[..2];
    }

    private static decimal Round(decimal value, int precision)
    {
        return Math.Round(value, precision, MidpointRounding.AwayFromZero);
    }
}
