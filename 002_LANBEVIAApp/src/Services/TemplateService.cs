/*
 * Keeps two lists of templates in the app's preference store, each as one indented JSON string
 * under its own key: signature-area layouts tied to a file extension, and department setups
 * holding sector names, sector visibility and a tablet header. Every read deserializes the stored
 * string again, and every change reads the whole list, alters it in memory and writes the whole
 * list back. Saving under a name that already exists, ignoring case, replaces that entry with a
 * new one that has a fresh id and the current time.
 */
using System.Text.Json;
using LANBEVIA.Core.Models;

namespace LANBEVIA.App.Services;

public sealed class TemplateService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private const string TemplatesKey = "garrilin.area.templates";
    private const string DepartmentTemplatesKey = "garrilin.department.templates";

    public IReadOnlyList<DocumentAreaTemplate> LoadTemplates()
    {
        // A missing key reads as an empty JSON array, and a stored JSON null also yields an empty
        // list, but text that is not valid JSON makes Deserialize throw.
        var json = Preferences.Default.Get(TemplatesKey, "[]");
        return JsonSerializer.Deserialize<IReadOnlyList<DocumentAreaTemplate>>(json, JsonOptions)
               ?? [];
    }

    public void SaveTemplate(string name, string documentName, IEnumerable<SignatureArea> areas)
    {
        // A blank name falls back to the document's file name without folder or extension, so a
        // blank name with "C:\docs\form.pdf" gives "form".
        var cleanName = string.IsNullOrWhiteSpace(name)
            ? Path.GetFileNameWithoutExtension(documentName)
            : name.Trim();
        // Names are compared ignoring case, so saving "Invoice" drops an older "invoice" before
        // the new entry is added.
        var templates = LoadTemplates()
            .Where(template => !string.Equals(template.Name, cleanName, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // The extension keeps its dot (".pdf") and is empty when the document name has none. Each
        // area is copied with a new Guid, so ids in the template never match the areas it was
        // saved from.
        templates.Add(new DocumentAreaTemplate(
            Guid.NewGuid(),
            cleanName,
            Path.GetExtension(documentName),
            areas.Select(area => area with { Id = Guid.NewGuid() }).ToArray(),
            DateTimeOffset.Now));

        SaveTemplates(templates);
    }

    /// <summary>
    /// Picks the most recently updated template whose extension matches, ignoring case, or null
    /// when none matches. A name without an extension only matches templates saved with an empty
    /// extension.
    /// </summary>
    public DocumentAreaTemplate? FindBestTemplate(string documentName)
    {
        var extension = Path.GetExtension(documentName);

        return LoadTemplates()
            .Where(template => string.Equals(template.Extension, extension, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(template => template.UpdatedAt)
            .FirstOrDefault();
    }

    public void DeleteTemplate(Guid id)
    {
        SaveTemplates(LoadTemplates().Where(template => template.Id != id));
    }

    public void ReplaceTemplates(IEnumerable<DocumentAreaTemplate> templates)
    {
        SaveTemplates(templates);
    }

    public IReadOnlyList<DepartmentTemplate> LoadDepartmentTemplates()
    {
        var json = Preferences.Default.Get(DepartmentTemplatesKey, "[]");
        return JsonSerializer.Deserialize<IReadOnlyList<DepartmentTemplate>>(json, JsonOptions) ?? [];
    }

    public void SaveDepartmentTemplate(
        string name,
        IReadOnlyDictionary<int, string> sectorNames,
        IReadOnlyDictionary<int, bool> sectorVisibility,
        string tabletHeaderText)
    {
        // A blank name becomes a label built from the current time in the culture's short "g"
        // format, so two unnamed saves within the same minute replace each other.
        var cleanName = string.IsNullOrWhiteSpace(name) ? $"Department setup {DateTimeOffset.Now:g}" : name.Trim();
        var templates = LoadDepartmentTemplates()
            .Where(template => !string.Equals(template.Name, cleanName, StringComparison.OrdinalIgnoreCase))
            .ToList();

        templates.Add(new DepartmentTemplate(
            Guid.NewGuid(),
            cleanName,
            sectorNames,
            sectorVisibility,
            tabletHeaderText,
            DateTimeOffset.Now));
        SaveDepartmentTemplates(templates);
    }

    public void DeleteDepartmentTemplate(Guid id)
    {
        SaveDepartmentTemplates(LoadDepartmentTemplates().Where(template => template.Id != id));
    }

    public void ReplaceDepartmentTemplates(IEnumerable<DepartmentTemplate> templates)
    {
        SaveDepartmentTemplates(templates);
    }

    /// <summary>
    /// Overwrites the stored list with exactly the given sequence, which is why Replace and Delete
    /// can hand over a filtered or external list.
    /// </summary>
    private static void SaveTemplates(IEnumerable<DocumentAreaTemplate> templates)
    {
        Preferences.Default.Set(TemplatesKey, JsonSerializer.Serialize(templates, JsonOptions));
    }

    private static void SaveDepartmentTemplates(IEnumerable<DepartmentTemplate> templates)
    {
        Preferences.Default.Set(DepartmentTemplatesKey, JsonSerializer.Serialize(templates, JsonOptions));
    }
}

public sealed record DocumentAreaTemplate(
    Guid Id,
    string Name,
    string Extension,
    IReadOnlyList<SignatureArea> Areas,
    DateTimeOffset UpdatedAt);

public sealed record DepartmentTemplate(
    Guid Id,
    string Name,
    IReadOnlyDictionary<int, string> SectorNames,
    IReadOnlyDictionary<int, bool> SectorVisibility,
    string TabletHeaderText,
    DateTimeOffset UpdatedAt);
