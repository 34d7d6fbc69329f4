using System.Globalization;

namespace LANBEVIA.Core.Services;

/// <summary>Normalizes opaque district tile fill colours across GUI backends.</summary>
public static class DepartmentTileColorPolicy
{
    /// <summary>Normalizes one department tile colour assignment.</summary>
    /// <returns>An empty string for inheritance or an uppercase #RRGGBB fill colour.</returns>
    public static string Normalize(string value)
    {
        // Blank input means the tile inherits its colour and is stored as an empty string.
        if (string.IsNullOrWhiteSpace(value))
            return "";
        var trimmed = value.Trim();
        // Only seven characters are accepted, with no alpha or short form: for example "#1a2b3c"
        // is valid and "#abc" is rejected.
        if (trimmed.Length != 7 || trimmed[0] != '#' || !trimmed.AsSpan(1).ToArray().All(Uri.IsHexDigit))
            throw new ArgumentException("Choose an opaque RGB colour in #RRGGBB format.", nameof(value));
        return trimmed.ToUpperInvariant();
    }

    /// <summary>Validates one tile colour without throwing for invalid external input.</summary>
    /// <returns>The normalized colour or <see langword="null"/> for invalid existing data.</returns>
    public static string? TryNormalize(string? value)
    {
        try
        {
            // Null is passed on because Normalize treats null as blank and returns an empty string
            // rather than throwing.
            var normalized = Normalize(value!);
            // An empty result, meaning inherit, is reported as null just like invalid input, so
            // callers drop both.
            return normalized.Length == 0 ? null : normalized;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Copies and normalizes a root-to-colour assignment map.</summary>
    /// <returns>Only valid positive keys with normalized colours.</returns>
    public static IReadOnlyDictionary<int, string> NormalizeMap(IReadOnlyDictionary<int, string>? values)
    {
        var result = new Dictionary<int, string>();
        if (values is null)
            return result;
        foreach (var (id, value) in values)
        {
            // Non-positive keys cannot be departments, so they are dropped instead of failing the
            // whole map.
            if (id <= 0)
                continue;
            var normalized = TryNormalize(value);
            if (normalized is not null)
                result[id] = normalized;
        }
        return result;
    }

    /// <summary>Chooses a readable black or white label without semantic colours.</summary>
    /// <returns>Uppercase #000000 or #FFFFFF.</returns>
    public static string TextFor(string value)
    {
        var normalized = Normalize(value);
        static double Channel(int channel)
        {
            var value = channel / 255.0;
            // This is the sRGB linearisation; channels at or below 0.04045 use the linear segment.
            return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }
        var red = int.Parse(normalized.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        var green = int.Parse(normalized.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        var blue = int.Parse(normalized.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        var luminance = 0.2126 * Channel(red) + 0.7152 * Channel(green) + 0.0722 * Channel(blue);
        // The label is black when its contrast with black is at least its contrast with white; for
        // example mid grey #808080 (L≈0.216) gives black.
        return (luminance + 0.05) / 0.05 >= 1.05 / (luminance + 0.05) ? "#000000" : "#FFFFFF";
    }
}
