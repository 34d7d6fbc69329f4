/*
 * Names three choices, numbered 0 to 2: Nearby, Manual and ScanQr.
 */
namespace LANBEVIA.App;

public enum GuidedPcChoice
{
    Nearby = 0,
    Manual = 1,
    ScanQr = 2,
}
