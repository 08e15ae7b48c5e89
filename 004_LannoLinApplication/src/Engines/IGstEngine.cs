namespace LannoLin.Application.Engines;

/// <summary>
/// Immutable input record describing the parameters required to calculate
/// GST and line totals for a single invoice or sales order line item.
/// </summary>
/// <param name="Quantity">The quantity of the item on the line. Cannot be negative.</param>
/// <param name="UnitPrice">The price per unit before tax and discount. Cannot be negative.</param>
/// <param name="DiscountPercent">The discount percentage applied to the line item, from 0 to 100.</param>
/// <param name="GstRatePercent">The total GST rate percentage mapped to the product.</param>
/// <param name="CessRatePercent">The Cess rate percentage mapped to the product.</param>
/// <param name="IsTaxInclusive">True if the given UnitPrice already includes GST; otherwise, false.</param>
/// <param name="IsGstApplicable">False if the supply/line item is tax exempt or out of scope.</param>
/// <param name="IsInterState">True if the supply is inter-state (IGST applies), false if intra-state (CGST+SGST applies).</param>
/// <param name="Precision">The rounding precision to use; defaults to 2 decimal places (paise/currency).</param>
public sealed record GstLineInput(
    decimal Quantity,
    decimal UnitPrice,
    decimal DiscountPercent,
    decimal GstRatePercent,
    decimal CessRatePercent,
    bool IsTaxInclusive,
    bool IsGstApplicable,
    bool IsInterState,
    int Precision = 2
);

/// <summary>
/// Immutable record carrying the calculated results for GST and line totals.
/// </summary>
/// <param name="GrossAmount">The total calculated base amount before discount and tax.</param>
/// <param name="DiscountAmount">The monetary discount applied to the base amount.</param>
/// <param name="TaxableAmount">The amount subject to GST calculation after subtracting discount.</param>
/// <param name="CgstAmount">The Central GST calculated amount.</param>
/// <param name="SgstAmount">The State GST calculated amount.</param>
/// <param name="IgstAmount">The Integrated GST calculated amount for inter-state supplies.</param>
/// <param name="CessAmount">The Cess calculated amount.</param>
/// <param name="TotalTaxAmount">The sum of all tax components calculated on the line.</param>
/// <param name="LineTotal">The net payable value of the line item (TaxableAmount + TotalTaxAmount).</param>
public sealed record GstLineResult(
    decimal GrossAmount,
    decimal DiscountAmount,
    decimal TaxableAmount,
    decimal CgstAmount,
    decimal SgstAmount,
    decimal IgstAmount,
    decimal CessAmount,
    decimal TotalTaxAmount,
    decimal LineTotal
);

/// <summary>
/// Defines pure-function contracts for calculating line taxes, discounts, rounds, and GSTIN normalization aligned with Indian GST compliance standards.
/// These calculations are completely free of database dependencies to ensure maximum responsiveness, testability, and thread-safety.
/// </summary>
public interface IGstEngine
{
    /// <summary>
    /// Calculates line totals, discount allocations, and applicable GST/Cess components deterministically.
    /// </summary>
    /// <param name="input">The calculation parameters for the line item.</param>
    /// <returns>A detailed breakdown of calculated values.</returns>
    GstLineResult CalculateLine(GstLineInput input);

    /// <summary>
    /// Calculates the appropriate round-off value for a given exact total per standard financial convention.
    /// </summary>
    /// <param name="exactTotal">The raw exact total before any rounding.</param>
    /// <param name="roundedTotal">The total rounded to the nearest integer (typically measured in whole rupees).</param>
    /// <returns>The round-off difference (rounded amount minus exact amount).</returns>
    decimal CalculateRoundOff(decimal exactTotal, out decimal roundedTotal);

    /// <summary>
    /// Validates that a string strictly matches standard Indian GST Identification Number (GSTIN) format.
    /// </summary>
    /// <param name="gstin">The input GSTIN string to validate.</param>
    /// <returns>True if the GSTIN is valid; otherwise, false.</returns>
    bool IsValidGstin(string gstin);

    /// <summary>
    /// Extracts and normalizes the 2-digit state code from an Indian GSTIN string.
    /// </summary>
    /// <param name="gstin">The GSTIN string.</param>
    /// <returns>The 2-digit state code string if valid, otherwise null.</returns>
    string? ExtractStateCodeFromGstin(string gstin);
}
