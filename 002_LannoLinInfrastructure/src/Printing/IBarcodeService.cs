namespace LannoLin.Infrastructure.Printing;

/// <summary>
/// Offline barcode / QR-code SVG generation.
/// </summary>
public interface IBarcodeService
{
    /// <summary>Renders a CODE128 barcode of <paramref name="content"/> as an inline SVG element.</summary>
    string GenerateCode128Svg(string content, int width = 280, int height = 80);

    /// <summary>Renders a QR code of <paramref name="content"/> as an inline SVG element.</summary>
    string GenerateQrCodeSvg(string content, int size = 180);
}
