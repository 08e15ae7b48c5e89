/*
 * Contract for writing a sales invoice as a PDF to a path, with A4 paper and no template by
 * default.
 */
using LannoLin.Application.Services;
using LannoLin.Domain.Entities;

namespace LannoLin.Infrastructure.Printing;

public interface IInvoicePdfService
{
    Task GenerateSalesInvoicePdfAsync(
        Business business,
        SalesInvoice invoice,
        string outputPath,
        InvoicePaperSize paperSize = InvoicePaperSize.A4,
        InvoiceTemplateSettings? template = null,
        CancellationToken ct = default);
}
