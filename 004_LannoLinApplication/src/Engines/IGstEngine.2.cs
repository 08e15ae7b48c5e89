using LannoLin.Domain.Enums;

namespace LannoLin.Application.Engines;

/// <summary>
/// GST math for Indian taxation.
///
/// CGST + SGST for intra-state sales, IGST for inter-state sales.
/// Decimal only — never double.
/// </summary>
public interface IGstEngine
{
    /// <summary>
    /// Chooses CGST plus SGST or IGST from intra- or inter-state supply, computed in decimal.
    /// </summary>
    GstLineResult CalculateLine(GstLineInput input);

    /// <summary>
    /// Returns the round-off amount and outputs the rounded total, so rounded total minus exact
    /// total equals the returned value.
    /// </summary>
    decimal CalculateRoundOff(decimal exactTotal, out decimal roundedTotal);

    /// <summary>
    /// Format check on the GSTIN string.
    /// </summary>
    bool IsValidGstin(string gstin);

    /// <summary>
    /// Reads the state code out of a GSTIN, used to decide intra- versus inter-state supply.
    /// </summary>
    string ExtractStateCodeFromGstin(string gstin);
}
