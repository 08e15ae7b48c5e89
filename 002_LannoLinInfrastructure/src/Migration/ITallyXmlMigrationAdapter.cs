namespace LannoLin.Infrastructure.Migration;

/// <summary>
/// Parser adapter boundary for Tally XML master data.
/// </summary>
public interface ITallyXmlMigrationAdapter
{
    /// <summary>
    /// Preview takes only the business. Import also needs branch, warehouse and financial year.
    /// </summary>
    Task<TallyImportPreview> PreviewAsync(Guid businessId, string xmlFilePath, CancellationToken ct = default);
    Task<CsvImportResult> ImportMasterDataAsync(Guid businessId, Guid branchId, Guid warehouseId, Guid financialYearId, string xmlFilePath, CancellationToken ct = default);
}
