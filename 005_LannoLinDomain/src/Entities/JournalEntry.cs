/*
 * A journal voucher header with number, date, voucher type, posting and reversal flags and an
 * optional source-document link, grouping its JournalEntryLine rows.
 */
using LannoLin.Domain.Common;
using LannoLin.Domain.Enums;

namespace LannoLin.Domain.Entities;

public sealed class JournalEntry : BusinessScopedEntity
{
    public Guid BranchId { get; set; }
    public Guid FinancialYearId { get; set; }
    public string EntryNumber { get; set; } = string.Empty;
    public DateOnly EntryDate { get; set; }
    public VoucherType VoucherType { get; set; }
    public string Narration { get; set; } = string.Empty;
    public string? ReferenceType { get; set; }
    public Guid? ReferenceId { get; set; }
    public string? ReferenceNumber { get; set; }
    public bool IsPosted { get; set; }
    public bool IsReversed { get; set; }
    public Guid? ReversedByEntryId { get; set; }
    public Guid? CreatedByUserId { get; set; }
    /// <summary>
    /// Starts as an empty list, so lines can be added without a null check; nothing here checks
    /// that debits equal credits.
    /// </summary>
    public ICollection<JournalEntryLine> Lines { get; set; } = new List<JournalEntryLine>();
}
