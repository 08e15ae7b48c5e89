using LannoLin.Domain.Entities;

namespace LannoLin.Application.Engines;

/// <summary>
/// Stateless multi-book double-entry engine.
///
/// The non-negotiable invariant: every posted journal has
/// SUM(debits) == SUM(credits), validated before commit, inside an
/// explicit DB transaction — never only in memory.
/// </summary>
public interface IAccountingEngine
{
    /// <summary>
    /// Seeds the built-in chart keyed by the codes in AccountCodes.
    /// </summary>
    Task SeedDefaultChartOfAccountsAsync(Guid businessId, CancellationToken ct = default);

    /// <summary>
    /// The returned entry is the committed one; an entry whose debits and credits differ must not
    /// be posted.
    /// </summary>
    Task<JournalEntry> PostJournalEntryAsync(PostJournalRequest request, CancellationToken ct = default);

    /// <summary>
    /// Posts the corrective, mirror-image entry for a previously posted entry.
    /// No book is ever edited — a correction is always a new opposing entry.
    /// </summary>
    Task<JournalEntry> ReverseJournalEntryAsync(Guid journalEntryId, DateOnly reversalDate, string reason, Guid? userId = null, CancellationToken ct = default);

    /// <summary>
    /// Balances include entries dated on or before asOfDate.
    /// </summary>
    Task<IReadOnlyList<TrialBalanceRow>> GetTrialBalanceAsync(Guid businessId, DateOnly asOfDate, CancellationToken ct = default);

    /// <summary>
    /// Both dates bound the period; revenue and expense accounts only.
    /// </summary>
    Task<ProfitAndLossReport> GetProfitAndLossAsync(Guid businessId, DateOnly fromDate, DateOnly toDate, CancellationToken ct = default);

    /// <summary>
    /// A point-in-time report, so it takes one date rather than a range.
    /// </summary>
    Task<BalanceSheetReport> GetBalanceSheetAsync(Guid businessId, DateOnly asOfDate, CancellationToken ct = default);
}
