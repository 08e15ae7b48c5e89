/*
 * Converts text into Code 128 or QR barcode markup with ZXing's SVG writer and returns the SVG as
 * a string; each call builds its own writer.
 */
using ZXing;
using ZXing.Common;
using ZXing.Rendering;

namespace LannoLin.Infrastructure.Printing;

public sealed class BarcodeService : IBarcodeService
{
    public string GenerateCode128Svg(string content, int width = 280, int height = 80)
    {
        var writer = new BarcodeWriterSvg
        {
            Format = BarcodeFormat.CODE_128,
            Options = new EncodingOptions { Width = width, Height = height, Margin = 2 }
        };
        return writer.Write(content).Content;
    }

    public string GenerateQrCodeSvg(string content, int size = 180)
    {
        var writer = new BarcodeWriterSvg
        {
            Format = BarcodeFormat.QR_CODE,
            Options = new EncodingOptions { Width = size, Height = size, Margin = 1 }
        };
        // QR output uses a square canvas of size by size.
        return writer.Write(content).Content;
    }
}
