/*
 * Turns a bound value into display text: the value is reduced to a decimal, formatted by
 * Money.Format, and prefixed with the optional converter parameter.
 */
using System.Globalization;
using System.Windows.Data;

namespace LannoLin.Desktop.Helpers;

/// <summary>Converts a decimal amount to a formatted money string.</summary>
public sealed class MoneyConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        // Values of any other type go through invariant-culture parsing of their text, so
        // "1,234.5" becomes 1234.5; unparsable text and null both show as zero.
        decimal amount = value switch
        {
            decimal d => d,
            double d => (decimal)d,
            int i => i,
            long l => l,
            null => 0m,
            _ => decimal.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0m,
        };
        var prefix = parameter as string ?? string.Empty;
        return prefix + Money.Format(amount);
    }

    /// <summary>
    /// Display only: a write from the target leaves the source unchanged.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
