namespace LannoLin.Infrastructure.Updates;

/// <summary>Delivers a bug report, queueing offline when needed.</summary>
public interface IBugReportService
{
    /// <summary>
    /// Delivers a report, or queues it while offline. FlushPendingAsync retries the queue later.
    /// </summary>
    Task<BugReportResult> SendAsync(BugReportInput input, CancellationToken ct = default);

    /// <summary>Retries queued offline reports; returns how many were delivered this pass.</summary>
    Task<int> FlushPendingAsync(CancellationToken ct = default);

    /// <summary>Number of reports waiting in the offline queue.</summary>
    int PendingCount { get; }
}
