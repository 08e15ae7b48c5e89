namespace LannoLin.Application.Services;

/// <summary>
/// Lightweight input for a single line in a purchase return request.
/// Only the product ID and the quantity to return are needed.
/// </summary>
public sealed record ReturnLineInput(Guid ProductId, decimal ReturnQuantity);
