using LannoLin.Domain.Entities;

namespace LannoLin.Application.Services;

public interface IWarehouseTransferService
{
    /// <summary>
    /// Transfers <paramref name="quantityInBaseUnits"/> of a product from the source
    /// warehouse to the destination warehouse.
    /// </summary>
    Task TransferStockAsync(Guid businessId, Guid branchId, Guid sourceWarehouseId, Guid destinationWarehouseId, Guid productId, decimal quantityInBaseUnits, string? notes, Guid? userId = null, CancellationToken ct = default);

    /// <summary>
    /// Lists the warehouses usable as source or destination.
    /// </summary>
    Task<IReadOnlyList<Warehouse>> GetWarehousesAsync(Guid businessId, CancellationToken ct = default);
}
