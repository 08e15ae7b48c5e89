/*
 * Carries the editable fields of one product, identified within a business, as an immutable update
 * request.
 */
namespace LannoLin.Application.Services
{
    /// <summary>
    /// ActorUserId defaults to null when omitted, so callers can build the request without naming
    /// an acting user.
    /// </summary>
    public sealed record UpdateProductRequest(
        Guid BusinessId,
        Guid ProductId,
        string Name,
        string? HsnSacCode,
        decimal GstRatePercent,
        decimal PurchasePrice,
        decimal SellingPrice,
        decimal WholesalePrice,
        decimal Mrp,
        decimal MinimumStockLevel,
        bool IsTaxInclusive,
        Guid? ActorUserId = default);
}
