/*
 * Holds sales tax rate parts and per-line inputs; CombinedPercent adds the four parts, and None
 * sets all four to zero.
 */
namespace LannoLin.Application.Engines;

public sealed record SalesTaxRates(decimal StatePercent, decimal CountyPercent, decimal CityPercent, decimal SpecialPercent)
{
    public decimal CombinedPercent => StatePercent + CountyPercent + CityPercent + SpecialPercent;
    public static readonly SalesTaxRates None = new(0, 0, 0, 0);
}

public sealed record SalesTaxLineInput(decimal NetAmount, bool IsTaxable);
