/*
 * Reports a drive as connected only when it is configured, validated and online, and no reconnect
 * is required.
 */
namespace LANBEVIA.App.Services;

public static class DriveConnectionPresentationPolicy
{
    public static bool Connected(bool configured, bool validated, bool online, bool reconnectRequired)
        => configured && validated && online && !reconnectRequired;
}
