/*
 * Immutable records carry a party payment's input, its outcome with voucher number, new balance
 * and per-invoice allocations, and one row of payment history.
 */
using LannoLin.Domain.Enums;

namespace LannoLin.Application.Services;

/// <summary>
/// UserId defaults to null, so callers may leave it out.
/// </summary>
public sealed record PartyPaymentRequest(
    Guid BusinessId, Guid BranchId, Guid FinancialYearId, Guid PartyId,
    DateOnly Date, decimal Amount, PaymentMode Mode, string? Reference, Guid? UserId = null);

public sealed record PartyPaymentResult(
    Guid JournalEntryId, string VoucherNumber, decimal Amount, decimal NewBalance,
    IReadOnlyList<(string InvoiceNumber, decimal Amount)> Allocations);

public sealed record PartyPaymentHistoryRow(
    DateOnly Date, string VoucherNumber, string? Narration, decimal Amount);
