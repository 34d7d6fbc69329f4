/*
 * Builds a fixed, translated list of department icon choices from a JSON resource embedded in the
 * assembly, then serves lookups and searches over it. Categories defines each group's key, three
 * display names and the first enum value of its block. CreateOptions reads the resource once, when
 * Options is first initialised, and adds the general icons, then ten icons per other category,
 * then the special entries. Search and Get only read that list.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using LANBEVIA.Core.Models;

namespace LANBEVIA.App.Services;

public sealed record DepartmentIconCategory(string Key, int FirstValue, string English, string German, string Hungarian)
{
    /// <summary>
    /// Both the full language name and the two-letter code select a translation, and any other
    /// value, including null, falls back to English.
    /// </summary>
    public string Name(string language) => language switch { "German" or "de" => German, "Hungarian" or "hu" => Hungarian, _ => English };
}

public sealed record DepartmentIconOption(
    DepartmentIconKind Kind,
    string Asset,
    string English,
    string German,
    string Hungarian,
    string Category = "general")
{
    public string Name(string language) => language switch
    {
        "German" or "de" => German,
        "Hungarian" or "hu" => Hungarian,
        _ => English
    };

    public string ImageSource(bool lightMode)
    {
        // General icons get a "department_general_" prefix; every other category's asset name is
        // already complete, for example "department_packing03".
        return Category == "general"
            ? "department_general_" + Asset + ".png"
            : Asset + ".png";
    }
}

public static class DepartmentIconCatalog
{
    private sealed record ArtworkCatalog(int SchemaVersion, Dictionary<string, string[][]> Variants, SpecialArtwork[] Special);
    private sealed record SpecialArtwork(string Kind, string Asset, string Category, string English, string German, string Hungarian);

    /// <summary>
    /// Each non-general category owns ten consecutive enum values starting at FirstValue, so
    /// FirstValue values must stay at least ten apart to avoid overlapping kinds.
    /// </summary>
    public static IReadOnlyList<DepartmentIconCategory> Categories { get; } =
    [
        new("general", 0, "General", "Allgemein", "Általános"),
        new("packing", 100, "Packing", "Verpackung", "Csomagolás"),
        new("cooking", 110, "Cooking", "Garen", "Főzés"),
        new("cleaning", 120, "Cleaning", "Reinigung", "Takarítás"),
        new("chicken", 130, "Poultry processing", "Geflügelzerlegung", "Baromfifeldolgozás"),
        new("pork", 140, "Pork processing", "Schweinezerlegung", "Sertésfeldolgozás"),
        new("beef", 150, "Beef processing", "Rinderzerlegung", "Marhafeldolgozás"),
        new("sausage", 160, "Sausage production", "Wurstproduktion", "Kolbászgyártás"),
        new("tumbler", 170, "Meat tumbler", "Fleischtumbler", "Hústumbler"),
        new("cutter", 180, "Cutter room", "Kutterraum", "Kutterhelyiség"),
        new("freezer", 190, "Freezer", "Tiefkühlung", "Fagyasztó"),
        new("commissioning", 200, "Order picking", "Kommissionierung", "Komissiózás"),
        new("flattener", 210, "Meat flattener", "Fleischplätter", "Húslapító"),
        new("weighing", 220, "Weighing", "Wiegen", "Mérlegelés"),
        new("dispatch", 230, "Dispatch", "Versand", "Kiszállítás"),
        new("cratewasher", 240, "Crate washer", "Kistenwaschanlage", "Ládamosó"),
        new("coldstorage", 250, "Cold storage", "Kühlhaus", "Hűtőraktár"),
        new("packingmachine", 260, "Packing machine", "Verpackungsmaschine", "Csomagológép"),
        new("smoker", 270, "Industrial smoker", "Räucheranlagen", "Ipari füstölő"),
        new("mixedbutcher", 280, "Meat processing", "Fleischzerlegung", "Húsfeldolgozás"),
        new("technical", 290, "Technical / Maintenance", "Technik / Instandhaltung", "Műszaki / Karbantartás"),
        new("office", 300, "Office", "Büro", "Iroda"),
        new("breading", 310, "Breading equipment", "Panieranlagen", "Panírozóberendezések")
    ];

    public static IReadOnlyList<DepartmentIconOption> Options { get; } = CreateOptions();

    private static IReadOnlyList<DepartmentIconOption> CreateOptions()
    {
        using Stream stream = typeof(DepartmentIconCatalog).Assembly.GetManifestResourceStream("LANBEVIA.App.DepartmentIconNames")
            ?? throw new InvalidOperationException("Department icon names are missing from the application.");
        var catalog = JsonSerializer.Deserialize<ArtworkCatalog>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException("Department icon names could not be read.");
        // Only version 1 is accepted, so a resource with a different layout fails at startup
        // rather than producing wrong labels.
        if (catalog.SchemaVersion != 1)
        {
            throw new InvalidOperationException("Unsupported department icon catalogue.");
        }

        var options = new List<DepartmentIconOption>();
        var baseAssets = new[] { "building2", "files", "folder_check", "layers", "user_round", "pen_line", "square_check", "calendar_days", "cloud", "tablet", "hard_drive", "lock_keyhole" };
        for (var index = 0; index < baseAssets.Length; index++)
        {
            // General icon kinds are 0 through 11, taken from the position in baseAssets, and
            // their labels come from the same position in the "general" variant array.
            options.Add(Create((DepartmentIconKind)index, baseAssets[index], "general", catalog.Variants["general"][index]));
        }
        foreach (var category in Categories.Where(category => category.Key != "general"))
        {
            // The Variants indexer throws if a category key is absent, and any count other than
            // ten is rejected so enum values and asset numbers stay aligned.
            if (catalog.Variants[category.Key].Length != 10)
            {
                throw new InvalidOperationException("Department icon category must retain its ten existing choices: " + category.Key);
            }
            for (var variant = 1; variant <= 10; variant++)
            {
                // Packing variant 3, for example, gives kind 100 + 3 - 1 = 102 and asset
                // "department_packing03".
                options.Add(Create((DepartmentIconKind)(category.FirstValue + variant - 1), $"department_{category.Key}{variant:00}", category.Key, catalog.Variants[category.Key][variant - 1]));
            }
        }
        foreach (var special in catalog.Special)
        {
            // Special entries skip the label check in Create, and Enum.Parse throws if Kind is not
            // a defined enum name.
            options.Add(new DepartmentIconOption(Enum.Parse<DepartmentIconKind>(special.Kind), special.Asset, special.English, special.German, special.Hungarian, special.Category));
        }

        return options.AsReadOnly();
    }

    private static DepartmentIconOption Create(DepartmentIconKind kind, string asset, string category, string[] labels)
    {
        // Labels must be exactly English, German and Hungarian, in that order, and none may be
        // blank.
        if (labels.Length != 3 || labels.Any(string.IsNullOrWhiteSpace))
        {
            throw new InvalidOperationException("Department icon requires three translated names: " + asset);
        }
        return new DepartmentIconOption(kind, asset, labels[0], labels[1], labels[2], category);
    }

    public static IReadOnlyList<DepartmentIconOption> Search(string? text, string? category = null)
    {
        // A null or whitespace-only query matches everything, and a null or empty category leaves
        // all categories in.
        var query = text?.Trim() ?? "";
        return Options
            .Where(option => string.IsNullOrEmpty(category) || option.Category == category)
            .Where(option => query.Length == 0 ||
            new[] { option.English, option.German, option.Hungarian }
                .Any(name => System.Globalization.CultureInfo.InvariantCulture.CompareInfo.IndexOf(name, query, System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace) >= 0))
            .ToArray();
    }

    /// <summary>
    /// An unknown kind falls back to the first general option, kind 0 with asset "building2".
    /// </summary>
    public static DepartmentIconOption Get(DepartmentIconKind kind) =>
        Options.FirstOrDefault(option => option.Kind == kind) ?? Options[0];
}
