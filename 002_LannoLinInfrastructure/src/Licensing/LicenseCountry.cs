/*
 * Maps tax regimes and licence country codes onto two editions, US and IN, so that a licence's
 * country can be compared with a business's regime and a mismatch can be explained to the user.
 */
using LannoLin.Domain.Enums;

namespace LannoLin.Infrastructure.Licensing;

public static class LicenseCountry
{
    public static string For(TaxRegime regime) => regime == TaxRegime.UsSalesTax ? "US" : "IN";

    /// <summary>
    /// Any value other than US, in any letter case, counts as IN, including null or empty.
    /// </summary>
    public static string Normalize(string cty) =>
        string.Equals(cty, "US", StringComparison.OrdinalIgnoreCase) ? "US" : "IN";

    public static bool Matches(string cty, TaxRegime regime) => Normalize(cty) == For(regime);

    public static string EditionName(string cty) => Normalize(cty) == "US" ? "United States edition" : "India edition";

    public static string MismatchMessage(string cty, TaxRegime regime)
    {
        var forBusiness = regime == TaxRegime.UsSalesTax ? "the United States" : "India";
        return $"This licence is for the {EditionName(cty)}, but this business is set up for {forBusiness}. " +
               $"Billing is paused. Contact RS Apps Studio support to change the licence country.";
    }
}
