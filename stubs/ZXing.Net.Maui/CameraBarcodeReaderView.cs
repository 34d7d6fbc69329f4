// Stands in for ZXing.Net.Maui's camera view, a device (the package is not served here): a scan is
// raised from a text the user gives, through Scan(text).
namespace ZXing.Net.Maui.Controls;

public class CameraBarcodeReaderView : View
{
    public bool IsDetecting { get; set; } = true;
    public BarcodeReaderOptions Options { get; set; } = new();

    public event EventHandler<BarcodeDetectionEventArgs>? BarcodesDetected;

    /// <summary>Raises a detection for the text the user gives, as the camera would for a QR code.</summary>
    public void Scan(string text)
    {
        if (IsDetecting)
            BarcodesDetected?.Invoke(this, new BarcodeDetectionEventArgs([new BarcodeResult(text, BarcodeFormat.QrCode)]));
    }
}

public static class CameraViewExtensions
{
    /// <summary>Registers the barcode reader; the stand-in view needs no handler.</summary>
    public static MauiAppBuilder UseBarcodeReader(this MauiAppBuilder builder) => builder;
}
