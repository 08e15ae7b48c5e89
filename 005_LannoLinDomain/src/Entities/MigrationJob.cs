/*
 * Tracks one import run: its source, scope, free-text status, record counts and an optional
 * report; CompletedAtUtc stays null until set, and nothing ties the three counts together.
 */
using LannoLin.Domain.Common;

namespace LannoLin.Domain.Entities;

public sealed class MigrationJob : BusinessScopedEntity
{
    public string SourceSystem { get; set; } = string.Empty;
    public string MigrationScope { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime? CompletedAtUtc { get; set; }
    public int TotalRecords { get; set; }
    public int ImportedRecords { get; set; }
    public int FailedRecords { get; set; }
    public string? SummaryReport { get; set; }
}
