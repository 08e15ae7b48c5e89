/*
 * Builds a fixed-width plain-text receipt for a thermal printer and wraps it in ESC/POS control
 * bytes. BuildReceiptPreview composes every line from the business and invoice. The business's tax
 * regime picks US sales-tax or GST labels, the currency marker and the date format.
 * BuildEscPosPayload sends that same text, so the preview matches the print. Center, PadLeftRight
 * and Truncate measure every line against the paper's character width.
 */
using System.Globalization;
using System.Text;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;
using LannoLin.Application.Services;

namespace LannoLin.Infrastructure.Printing;

public sealed class ThermalReceiptService : IThermalReceiptService
{
    public string BuildReceiptPreview(Business business, SalesInvoice invoice, ThermalPaperWidth paperWidth = ThermalPaperWidth.Width80mm)
    {
        // The enum's underlying number is used directly as the characters per line.
        var maxChars = (int)paperWidth;
        var isUsReceipt = business.TaxRegime == TaxRegime.UsSalesTax;
        // Both currency markers are plain ASCII, so they survive the ASCII encoding in
        // BuildEscPosPayload.
        var currencySymbol = isUsReceipt ? "$" : "Rs.";
        var sb = new StringBuilder();
        var divider = new string('-', maxChars);

        sb.AppendLine(Center(business.Name.ToUpperInvariant(), maxChars));
        if (!string.IsNullOrWhiteSpace(business.Address)) sb.AppendLine(Center(business.Address, maxChars));
        if (business.IsGstRegistered && !string.IsNullOrWhiteSpace(business.Gstin))
            sb.AppendLine(Center($"GSTIN: {business.Gstin}", maxChars));
        // US businesses carry an EIN instead; show it on receipts.
        if (isUsReceipt && !string.IsNullOrWhiteSpace(business.TaxRegistrationNumber))
            sb.AppendLine(Center($"EIN: {business.TaxRegistrationNumber}", maxChars));
        sb.AppendLine(Center($"Ph: {business.Mobile}", maxChars));
        sb.AppendLine(divider);

        // A long invoice number is not cut and pushes the date past the paper width.
        sb.AppendLine(PadLeftRight($"Inv: {invoice.InvoiceNumber}", $"Date: {invoice.InvoiceDate.ToString(isUsReceipt ? "MM/dd/yy" : "dd-MM-yy", System.Globalization.CultureInfo.InvariantCulture)}", maxChars));
        // Six is the length of "Cust: ", which keeps this line within maxChars; a missing customer
        // prints as Walk-in.
        sb.AppendLine($"Cust: {Truncate(invoice.Customer?.Name ?? "Walk-in", maxChars - 6)}");
        sb.AppendLine(divider);

        foreach (var item in invoice.Items)
        {
            var name = Truncate(item.Product?.Name ?? "Item", maxChars);
            sb.AppendLine(name);
            var line = $"  {item.Quantity:N2} x {item.UnitPrice:N2}";
            var total = $"{item.LineTotal:N2}";
            sb.AppendLine(PadLeftRight(line, total, maxChars));
        }

        sb.AppendLine(divider);
        sb.AppendLine(PadLeftRight(isUsReceipt ? "Subtotal:" : "Taxable:", $"{invoice.TaxableAmount:N2}", maxChars));
        // US receipts always print a sales-tax line, even at zero; the GST lines below appear only
        // for positive amounts, and round-off appears whenever it is nonzero.
        if (isUsReceipt)
        {
            sb.AppendLine(PadLeftRight(
                invoice.IsTaxExemptSale ? "Sales tax (exempt):" : $"Sales tax {invoice.SalesTaxRatePercent:0.###}%:",
                $"{invoice.SalesTaxAmount:N2}", maxChars));
        }
        if (invoice.CgstAmount > 0) sb.AppendLine(PadLeftRight("CGST:", $"{invoice.CgstAmount:N2}", maxChars));
        if (invoice.SgstAmount > 0) sb.AppendLine(PadLeftRight("SGST:", $"{invoice.SgstAmount:N2}", maxChars));
        if (invoice.IgstAmount > 0) sb.AppendLine(PadLeftRight("IGST:", $"{invoice.IgstAmount:N2}", maxChars));
        if (invoice.RoundOffAmount != 0) sb.AppendLine(PadLeftRight("Round Off:", $"{invoice.RoundOffAmount:N2}", maxChars));

        sb.AppendLine(divider);
        sb.AppendLine(PadLeftRight("GRAND TOTAL:", $"{currencySymbol} {invoice.GrandTotal:N2}", maxChars));
        sb.AppendLine(PadLeftRight("Paid:", $"{currencySymbol} {invoice.PaidAmount:N2}", maxChars));
        sb.AppendLine(divider);

        sb.AppendLine(Center(isUsReceipt ? "Thank you for shopping with us!" : "Thank you! Visit Again.", maxChars));
        sb.AppendLine(Center("LannoLin POS", maxChars));

        return sb.ToString();
    }

    public byte[] BuildEscPosPayload(Business business, SalesInvoice invoice, ThermalPaperWidth paperWidth = ThermalPaperWidth.Width80mm, bool openCashDrawer = false)
    {
        var buffer = new List<byte>();
        
        // ESC @ (Initialize printer)
        buffer.AddRange(new byte[] { 0x1B, 0x40 });

        // Open Cash Drawer (ESC p 0 25 250)
        if (openCashDrawer)
        {
            buffer.AddRange(new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA });
        }

        // Basic plain text receipt content
        var receiptText = BuildReceiptPreview(business, invoice, paperWidth);
        // The ASCII encoding turns any non-ASCII character in names or addresses into '?'.
        buffer.AddRange(Encoding.ASCII.GetBytes(receiptText));

        // Feed & Cut (GS V 0)
        buffer.AddRange(new byte[] { 0x0A, 0x0A, 0x0A, 0x1D, 0x56, 0x00 });

        return buffer.ToArray();
    }

    private static string Center(string text, int width)
    {
        // Text at or beyond the width is cut to fit. Shorter text gets left padding only, e.g. 10
        // characters in 32 columns get 11 leading spaces.
        if (text.Length >= width) return text.Substring(0, width);
        var padding = (width - text.Length) / 2;
        return new string(' ', padding) + text;
    }

    private static string PadLeftRight(string left, string right, int width)
    {
        // At least one space always separates the parts, so when both together reach the width,
        // the line runs past it. For example, "Paid:" and "Rs. 100.00" in 32 columns get 17
        // spaces.
        var spaces = Math.Max(1, width - left.Length - right.Length);
        return left + new string(' ', spaces) + right;
    }

    private static string Truncate(string text, int max)
    {
        return text.Length > max ? text.Substring(0, max) : text;
    }
}
