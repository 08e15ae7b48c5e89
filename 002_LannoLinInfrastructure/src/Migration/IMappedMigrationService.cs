/*
 * Two-step CSV import with a column mapping. Preview needs only the business, while commit also
 * takes the branch, warehouse and financial year.
 */
namespace LannoLin.Infrastructure.Migration;

public interface IMappedMigrationService
{
    Task<MappedImportPreview> PreviewCsvWithMappingAsync(
        Guid businessId,
        string csvFilePath,
        ColumnMappingProfile mapping,
        CancellationToken ct = default);

    Task<CsvImportResult> CommitCsvWithMappingAsync(
        Guid businessId,
        Guid branchId,
        Guid warehouseId,
        Guid financialYearId,
        string csvFilePath,
        ColumnMappingProfile mapping,
        CancellationToken ct = default);
}
