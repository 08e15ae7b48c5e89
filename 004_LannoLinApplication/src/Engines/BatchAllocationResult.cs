/*
 * Immutable value pairing one stock batch with a quantity allocated from it, plus override
 * details.
 */
using LannoLin.Domain.Entities;

namespace LannoLin.Application.Engines;

public sealed record BatchAllocationResult(
    StockBatch Batch,
    decimal AllocatedQuantity,
    bool WasOverridden,
    string? OverrideReason
);
