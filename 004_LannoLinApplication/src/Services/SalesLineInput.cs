/*
 * Immutable record holding one sale line's product, unit, quantity, price and discount percent,
 * with an optional batch override and its reason.
 */
using LannoLin.Domain.Enums;

namespace LannoLin.Application.Services;

public sealed record SalesLineInput(
    Guid ProductId,
    Guid UnitId,
    decimal Quantity,
    decimal UnitPrice,
    decimal DiscountPercent,
    Guid? OverrideBatchId = null,
    string? BatchOverrideReason = null);
