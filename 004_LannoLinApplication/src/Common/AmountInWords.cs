/*
 * Spells a money amount in English words for invoices: Format rounds to two places, splits whole
 * units from hundredths and spells each with the recursive Words helper, using Indian scales for
 * INR and Western scales otherwise.
 */
namespace LannoLin.Application.Common;

public static class AmountInWords
{
    private static readonly string[] Ones =
    [
        "Zero", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten",
        "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen",
    ];

    private static readonly string[] Tens = ["", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety"];

    /// <summary>
    /// Largest first, because Words takes the first scale not above n.
    /// </summary>
    private static readonly (long Size, string Name)[] IndianScales =
        [(10_000_000, "Crore"), (100_000, "Lakh"), (1_000, "Thousand"), (100, "Hundred")];

    private static readonly (long Size, string Name)[] WesternScales =
        [(1_000_000_000_000, "Trillion"), (1_000_000_000, "Billion"), (1_000_000, "Million"), (1_000, "Thousand"), (100, "Hundred")];

    /// <summary>INR in the Indian system (lakh, crore) as rupees and paise; any other code as dollars and cents.</summary>
    public static string Format(decimal amount, string currencyCode)
    {
        var abs = Math.Round(Math.Abs(amount), 2, MidpointRounding.AwayFromZero);
        var whole = (long)decimal.Truncate(abs);
        // After rounding to two places this is a whole number of paise or cents from 0 to 99.
        var cents = (long)((abs - whole) * 100);
        var sign = amount < 0 ? "Minus " : "";
        // For example, 1250.50 gives "Rupees One Thousand Two Hundred Fifty and Fifty Paise Only",
        // and zero gives "Rupees Zero Only".
        if (string.Equals(currencyCode, "INR", StringComparison.OrdinalIgnoreCase))
            return $"{sign}Rupees {Words(whole, IndianScales)}{(cents > 0 ? $" and {Words(cents, IndianScales)} Paise" : "")} Only";
        // For example, 1 gives "One Dollar Only" and 2.01 gives "Two Dollars and One Cent Only".
        return $"{sign}{Words(whole, WesternScales)} {(whole == 1 ? "Dollar" : "Dollars")}"
            + (cents > 0 ? $" and {Words(cents, WesternScales)} {(cents == 1 ? "Cent" : "Cents")}" : "") + " Only";
    }

    private static string Words(long n, (long Size, string Name)[] scales)
    {
        if (n < 20) return Ones[n];
        if (n < 100) return Tens[n / 10] + (n % 10 > 0 ? " " + Ones[n % 10] : "");
        var (size, name) = scales.First(s => n >= s.Size);
        // The count of each scale is itself spelled recursively: 150000 under Indian scales is
        // "One Lakh Fifty Thousand", and 150000000 is "Fifteen Crore".
        return Words(n / size, scales) + " " + name + (n % size > 0 ? " " + Words(n % size, scales) : "");
    }
}
