/*
 * Contract for sending raw bytes to a named printer, reporting the outcome as a bool.
 */
namespace LannoLin.Infrastructure.Printing;

public interface IRawPrinterService
{
    bool SendBytesToPrinter(string printerName, byte[] payload, string documentName = "LannoLin Receipt");
}
