/*
 * Filters and orders paired devices for the list views and cuts pages from the result.
 * PairedDeviceListState only holds the search text, selection and page index. Page re-runs Filter
 * each time, so pages follow the same ordering.
 */
using System.ComponentModel;

namespace LANBEVIA.App.Services;

/// <summary>
/// Pure query policy for paired-device views.  The same state and predicate
/// routine is used by grouped and flat presentations, so the two cannot drift
/// as administrator filtering/paging semantics evolve.
/// </summary>
public static class PairedDeviceListPolicy
{
    public static IReadOnlyList<LanApprovedDevice> Filter(
        IReadOnlyList<LanApprovedDevice> devices,
        string? search)
    {
        ArgumentNullException.ThrowIfNull(devices);
        // A null or blank search keeps every device. Otherwise a device matches on a
        // case-insensitive substring of its customer name, device name or id.
        var query = search?.Trim() ?? "";
        return devices
            .Where(device => query.Length == 0
                || (device.CustomerName?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
                || device.DeviceName.Contains(query, StringComparison.OrdinalIgnoreCase)
                || device.DeviceId.Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderBy(device => device.Approved)
            .ThenBy(device => device.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(device => device.DeviceId, StringComparer.Ordinal)
            .ToArray();
    }

    public static IReadOnlyList<LanApprovedDevice> Page(
        IReadOnlyList<LanApprovedDevice> devices,
        string? search,
        int pageIndex,
        int pageSize)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(pageIndex);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pageSize);
        // The checked multiply throws on overflow instead of wrapping. For example, page 2 of size
        // 10 skips 20 devices.
        return Filter(devices, search)
            .Skip(checked(pageIndex * pageSize))
            .Take(pageSize)
            .ToArray();
    }
}

public sealed class PairedDeviceListState
{
    public string Search { get; set; } = "";
    public string SelectedDeviceId { get; set; } = "";
    public int PageIndex { get; set; }
}
