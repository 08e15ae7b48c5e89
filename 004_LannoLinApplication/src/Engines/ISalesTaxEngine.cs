using LannoLin.Domain.Enums;

namespace LannoLin.Application.Engines;

/// <summary>
/// US-region tax math: destination-based, single-level sales tax, v1.
///
/// Distinct from <see cref="IGstEngine"/> in shape, not just in rules: US sales
/// tax is ONE line applied to a whole invoice at a rate resolved from a
/// state/locality jurisdiction, with exemptions handled at the invoice level.
/// It therefore returns its own result type rather than reusing GstLineResult,
/// whose CGST/SGST/IGST central-state split has no meaning here.
///
/// Stateless and UI-free. Decimal only — never double.
/// </summary>
public interface ISalesTaxEngine
{
    /// <summary>
    /// Tax is computed once over all lines; exemptSale removes it for the whole invoice, and
    /// precision sets decimal places for rounding.
    /// </summary>
    SalesTaxResult CalculateInvoice(IReadOnlyList<SalesTaxLineInput> lines, SalesTaxRates rates, bool exemptSale, int precision = 2);

    /// <summary>Format check only — a 9-digit numeric string. It does NOT confirm the EIN is registered/active with the IRS; that needs an IRS live query and never blocks saving.</summary>
    bool IsValidEin(string? ein);

    /// <summary>
    /// A format check only, like IsValidEin.
    /// </summary>
    bool IsValidZip(string? zip);
}
