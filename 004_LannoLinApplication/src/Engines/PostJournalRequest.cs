using LannoLin.Domain.Enums;

namespace LannoLin.Application.Engines;

/// <summary>
/// Base contract for any voucher requiring a journal entry.
/// </summary>
public sealed record PostJournalRequest(
    Guid       BusinessId,
    Guid       BranchId,
    Guid       FinancialYearId,
    DateOnly   EntryDate,
    VoucherType VoucherType,
    string     Narration,
    IReadOnlyList<JournalLineRequest> Lines,
    
    // Source Document Tracking
    string?    ReferenceType    = null,
    Guid?      ReferenceId      = null,
    string?    ReferenceNumber  = null,
    Guid?      CreatedByUserId  = null
);
