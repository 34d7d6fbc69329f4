/*
 * Turns stored department names into display names and compares names, or slash-separated paths of
 * names, by their normalized form. NamesEqual and IsWithin apply it segment by segment.
 */
namespace LANBEVIA.App;

public static class DepartmentDisplay
{
    private static readonly string[] LegacyPrefixes =
        ["Sector", "Sektor", "Szektor", "Department", "Abteilung", "Reszleg", "Részleg"];

    public static string FromStoredName(string? value)
    {
        // Null or whitespace input is returned unchanged.
        if (string.IsNullOrWhiteSpace(value))
            return value;

        var trimmed = value.Trim();
        foreach (var prefix in LegacyPrefixes)
        {
            if (!trimmed.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                continue;
            var suffix = trimmed[prefix.Length..].Trim();
            // For example, "Sektor 3" gives suffix "3" and becomes "Department 3". "Sector 0" or
            // "Sector X" falls through, and the trimmed text is returned.
            if (int.TryParse(suffix, out var n) && n > 0)
                return $"Department {n}";
        }

        return trimmed;
    }

    public static bool NamesEqual(string? left, string? right)
    {
        // A fast match that ignores case and surrounding whitespace. Two nulls count as equal.
        if (string.Equals(left?.Trim(), right?.Trim(), System.StringComparison.OrdinalIgnoreCase))
            return true;
        left ??= string.Empty;
        right ??= string.Empty;

        // For example, "Sector 2" and "Abteilung 2" both normalize to "Department 2", so they are
        // equal.
        if (!left.Contains('/') && !right.Contains('/'))
            return string.Equals(
                FromStoredName(left), FromStoredName(right),
                System.StringComparison.OrdinalIgnoreCase);

        var l = left.Split('/');
        var r = right.Split('/');
        // Paths with different segment counts are never equal. Matching segments are compared
        // recursively.
        if (l.Length != r.Length) return false;
        for (var i = 0; i < l.Length; i++)
        {
            if (!NamesEqual(l[i], r[i])) return false;
        }

        return true;
    }

    public static bool IsWithin(string path, string parent)
    {
        var pathParts = path.Split('/');
        var parentParts = parent.Split('/');
        // This is a prefix test: "A/B/C" is within "A/B", but "A" is not within "A/B".
        if (pathParts.Length < parentParts.Length) return false;
        for (var i = 0; i < parentParts.Length; i++)
        {
            if (!NamesEqual(pathParts[i], parentParts[i])) return false;
        }

        return true;
    }
}
