/*
 * One barcode for a product; nothing here limits a product to a single primary barcode.
 */
using LannoLin.Domain.Common;

namespace LannoLin.Domain.Entities;

public sealed class ProductBarcode : BusinessScopedEntity
{
    public Guid ProductId { get; set; }
    public string Barcode { get; set; } = string.Empty;
    public bool IsPrimary { get; set; }
}
