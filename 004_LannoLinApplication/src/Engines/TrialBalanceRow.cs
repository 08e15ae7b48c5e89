/*
 * Immutable row holding one account's debit and credit balances; it computes nothing.
 */
using LannoLin.Domain.Enums;

namespace LannoLin.Application.Engines;

public sealed record TrialBalanceRow(
    Guid AccountId,
    string AccountCode,
    string AccountName,
    AccountType AccountType,
    decimal DebitBalance,
    decimal CreditBalance
);
