using LannoLin.Domain.Enums;

namespace LannoLin.Application.Common;

/// <summary>
/// The SINGLE source of truth for per-country locale values.
///
/// Disaster avoided: a hardcoded "₹" or "en-IN" sprinkled through XAML AND ViewModels
/// AND reports AND printing leaves gaps (one spot always gets missed) and
/// guarantees ₹ shows up somewhere on a US install. One switch here means
/// every screen, report and print resolves the same value from the same source.
/// </summary>
public static class RegionDefaults
{
    /// <summary>
    /// Only UnitedStates maps to US values; every other regime, including any added later, falls
    /// through to the Indian default, so a new country needs a case in each of these four switches.
    /// </summary>
    public static string CultureName(TaxRegime regime) => regime switch
    {
        TaxRegime.UsSalesTax     => "en-US",
        _                        => "en-IN",   // every other regime defaults to Indian formatting
    };

    /// <summary>
    /// Must stay in step with CultureName and CurrencySymbol for the same regime, or amounts format
    /// in one locale with another currency's code.
    /// </summary>
    public static string CurrencyCode(TaxRegime regime) => regime switch
    {
        TaxRegime.UsSalesTax   => "USD",
        _                      => "INR",
    };

    /// <summary>
    /// The symbol is kept separate from the culture so a display can use it without depending on
    /// the culture's own currency format.
    /// </summary>
    public static string CurrencySymbol(TaxRegime regime) => regime switch
    {
        TaxRegime.UsSalesTax   => "$",
        _                      => "₹",
    };

    public static string CountryName(TaxRegime regime) => regime switch
    {
        TaxRegime.UsSalesTax   => "United States",
        _                      => "India",
    };
}
