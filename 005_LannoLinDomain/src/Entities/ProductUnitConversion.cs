/*
 * Pairs a product with an alternate unit and a factor; nothing rejects a zero factor.
 */
using LannoLin.Domain.Common;

namespace LannoLin.Domain.Entities;

public sealed class ProductUnitConversion : BaseEntity
{
    public Guid ProductId { get; set; }
    public Guid AlternateUnitId { get; set; }
    public decimal ConversionFactorToBase { get; set; }
}
