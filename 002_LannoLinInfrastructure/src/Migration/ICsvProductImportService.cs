/*
 * Contract for importing products from a CSV file into a given business, branch, warehouse and
 * financial year.
 */
namespace LannoLin.Infrastructure.Migration;

public interface ICsvProductImportService
{
    Task<CsvImportResult> ImportProductsAsync(
        Guid businessId,
        Guid branchId,
        Guid warehouseId,
        Guid financialYearId,
        string csvFilePath,
        CancellationToken ct = default);
}
