/*
 * One account line of a journal entry with separate debit and credit amounts and an optional
 * party; nothing here keeps only one of the amounts non-zero.
 */
using LannoLin.Domain.Common;

namespace LannoLin.Domain.Entities;

public sealed class JournalEntryLine : BaseEntity
{
    public Guid JournalEntryId { get; set; }
    public Guid AccountId { get; set; }
    public decimal DebitAmount { get; set; }
    public decimal CreditAmount { get; set; }
    public string? PartyType { get; set; }
    public Guid? PartyId { get; set; }
    public string? Description { get; set; }
    public JournalEntry JournalEntry { get; set; } = null!;
    public Account Account { get; set; } = null!;
}
