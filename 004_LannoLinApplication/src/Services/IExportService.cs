namespace LannoLin.Application.Services;

/// <summary>
/// File-producing exports (JSON for GSTR-1, spreadsheets).
///
/// Deliberately path-oriented rather than stream-oriented: the result has to
/// outlive the call, and building the GSTR-1 payload is expensive enough that
/// callers should be nudged toward writing once rather than re-buffering per
/// invocation.
/// </summary>
public interface IExportService
{
    /// <summary>
    /// GSTR-1-shaped JSON for a period, written to a local file.
    /// </summary>
    Task<string> ExportGstr1JsonAsync(Guid businessId, DateOnly fromDate, DateOnly toDate, string outputPath, CancellationToken ct = default);

    /// <summary>
    /// Returns the path written; stock figures are for the one warehouse passed.
    /// </summary>
    Task<string> ExportProductsCsvAsync(Guid businessId, Guid warehouseId, string outputPath, CancellationToken ct = default);
}
