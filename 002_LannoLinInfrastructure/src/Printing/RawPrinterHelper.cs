/*
 * Writes a byte payload to a named Windows printer as one RAW spooler job through winspool: open
 * the printer, start a document and a page, write, end page and document, then close the handle. A
 * failed open, document start, page start or write, a short write, a non-Windows system or a blank
 * printer name all give false instead of an exception.
 */
using System.Runtime.InteropServices;

namespace LannoLin.Infrastructure.Printing;

/// <summary>Sends ESC/POS bytes to the Windows spooler untouched (RAW), so the printer driver does not render them.</summary>
public sealed class RawPrinterHelper : IRawPrinterService
{
    /// <summary>
    /// Fields follow the DOC_INFO_1 order of document name, output file and data type; a null
    /// output file sends the job to the printer itself.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo1
    {
        public string? DocName;
        public string? OutputFile;
        public string? Datatype;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr printer, int level, [In] DocInfo1 docInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);

    public bool SendBytesToPrinter(string printerName, byte[] payload, string documentName = "LannoLin Receipt")
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(printerName)) return false;
        try
        {
            // On this failure no handle was opened, so there is nothing to close.
            if (!OpenPrinter(printerName, out var printer, IntPtr.Zero)) return false;
            try
            {
                // StartDocPrinter returns the job id, zero on failure; the finally block still
                // closes the handle.
                if (StartDocPrinter(printer, 1, new DocInfo1 { DocName = documentName, Datatype = "RAW" }) == 0) return false;
                var written = 0;
                var ok = StartPagePrinter(printer);
                if (ok)
                {
                    ok = WritePrinter(printer, payload, payload.Length, out written);
                    // EndPagePrinter runs only when a page was started; EndDocPrinter below runs
                    // whenever the document was started, even if the write failed.
                    EndPagePrinter(printer);
                }
                EndDocPrinter(printer);
                // A short write, such as 120 of 128 bytes, counts as failure.
                return ok && written == payload.Length;
            }
            finally
            {
                ClosePrinter(printer);
            }
        }
        catch (Exception)
        {
            // No spooler (DllNotFoundException, EntryPointNotFoundException) or a marshalling failure.
            return false;
        }
    }
}
