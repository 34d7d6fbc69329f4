/*
 * Plans department names for slots 1 to capacity and returns only slots with no stored name.
 * Stored names win, then trimmed non-blank legacy names, then distinct unknown document names in
 * the lowest free slots.
 */
namespace LANBEVIA.App.Services;

internal static class DepartmentNameMigration
{
    public static IReadOnlyDictionary<int, string> Plan(
        IReadOnlyDictionary<int, string> stored,
        IReadOnlyDictionary<int, string> legacy,
        IEnumerable<string> documentNames,
        int capacity)
    {
        // A stored physical slot must retain precedence over the independent legacy preference.
        var names = stored.Where(pair => pair.Key >= 1 && pair.Key <= capacity)
            .ToDictionary(pair => pair.Key, pair => pair.Value);
        foreach (var legacyName in legacy.Where(pair => pair.Key >= 1 && pair.Key <= capacity))
        {
            if (!names.ContainsKey(legacyName.Key) && !string.IsNullOrWhiteSpace(legacyName.Value))
                names[legacyName.Key] = legacyName.Value.Trim();
        }
        // Stored names outside the range still count as known, so they are not added again from
        // documents.
        var knownNames = stored.Values.Concat(names.Values).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var documentName in documentNames.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (knownNames.Contains(documentName)) continue;
            // FirstOrDefault gives 0 when slots 1 to capacity are all taken, and that ends the
            // loop; with capacity 3 and slots 1 and 3 filled, the next name gets slot 2.
            var index = Enumerable.Range(1, capacity).FirstOrDefault(index => !names.ContainsKey(index));
            if (index == 0) break;
            names[index] = documentName;
            knownNames.Add(documentName);
        }
        return names.Where(pair => !stored.ContainsKey(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value);
    }
}
