using System.Globalization;

namespace LannoLin.Desktop.Helpers;

/// <summary>Formats money amounts with the configured currency symbol.</summary>
public static class Money
{
    public static string Symbol { get; set; } = "₹";

    /// <summary>
    /// Invariant culture fixes the grouping: 1234567.5m gives "₹ 1,234,567.50" whatever the user's
    /// locale.
    /// </summary>
    public static string Format(decimal amount)
        => Symbol + " " + amount.ToString("N2", CultureInfo.InvariantCulture);
}
