using QRCoder;

namespace LANBEVIA.App.Services;

/// <summary>
/// Creates PNG bytes of the phone-pairing QR for the complete connection payload.
/// </summary>
public sealed class PairingQrService
{
    public byte[] CreatePng(string payload)
    {
        using var generator = new QRCodeGenerator();
        // Error correction level Q lets the code scan with part of it damaged, at the cost of a
        // denser symbol.
        using var data = generator.CreateQrCode(
            payload,
            QRCodeGenerator.ECCLevel.Q,
            forceUtf8: false,
            eciMode: QRCodeGenerator.EciMode.Default);
        // Each QR module becomes a 12-pixel square in the PNG.
        return new PngByteQRCode(data).GetGraphic(pixelsPerModule: 12);
    }
}
