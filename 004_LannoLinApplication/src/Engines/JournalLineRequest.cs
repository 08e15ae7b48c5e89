/*
 * Carries one journal line: an account code, debit and credit amounts, and an optional party and
 * description.
 */
using LannoLin.Domain.Common;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;

namespace LannoLin.Application.Engines;

public sealed record JournalLineRequest(
    string AccountCode,
    decimal DebitAmount,
    decimal CreditAmount,
    string? PartyType = null,
    Guid? PartyId = null,
    string? Description = null);
