/*
 * Contract for building thermal receipts as a text preview or as ESC/POS bytes, with an option to
 * open the cash drawer.
 */
using LannoLin.Domain.Entities;

namespace LannoLin.Infrastructure.Printing;

public interface IThermalReceiptService
{
    string BuildReceiptPreview(Business business, SalesInvoice invoice, ThermalPaperWidth paperWidth = ThermalPaperWidth.Width80mm);
    byte[] BuildEscPosPayload(Business business, SalesInvoice invoice, ThermalPaperWidth paperWidth = ThermalPaperWidth.Width80mm, bool openCashDrawer = false);
}

/// <summary>
/// The underlying values are 32 and 48 rather than the millimetre widths, so casting to int does
/// not give the paper size.
/// </summary>
public enum ThermalPaperWidth
{
    Width58mm = 32,
    Width80mm = 48
}
