// Stands in for ZXing.Net.Maui's camera view, a device (the package is not served here): a scan is
// raised from a text the user gives, through CameraBarcodeReaderView.Scan.
namespace ZXing.Net.Maui;

[Flags]
public enum BarcodeFormat
{
    None = 0,
    QrCode = 1
}

public sealed class BarcodeReaderOptions
{
    public BarcodeFormat Formats { get; set; } = BarcodeFormat.QrCode;
    public bool AutoRotate { get; set; }
    public bool Multiple { get; set; }
    public bool TryHarder { get; set; }
}

public sealed class BarcodeResult(string value, BarcodeFormat format)
{
    public string Value { get; } = value;
    public BarcodeFormat Format { get; } = format;
}

public sealed class BarcodeDetectionEventArgs(BarcodeResult[] results) : EventArgs
{
    public BarcodeResult[] Results { get; } = results;
}
