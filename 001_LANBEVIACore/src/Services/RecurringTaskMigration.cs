/*
 * Upgrades a data set to recurring schema version 1 by turning each document with recurrence
 * enabled into a task definition plus the occurrences of its legacy week. Existing definitions,
 * occurrences and issues are loaded into dictionaries, new items are merged in, and a sorted copy
 * is returned. A document whose department, date or field layout cannot be resolved becomes a
 * migration issue and does not stop the upgrade.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Services;

/// <summary>Converts each legacy weekly-recurrence document into a stable task definition and its dated occurrences.</summary>
public static class RecurringTaskMigration
{
    public static LANBEVIADataSet Upgrade(LANBEVIADataSet data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // The copy returned below sets the version to 1, so passing it back in returns it
        // unchanged.
        if (data.RecurringWorkflowSchemaVersion >= 1)
        {
            return data;
        }

        // Keying by id lets TryAdd skip items that already exist; keying issues by document makes
        // a later issue replace an earlier one.
        var definitions = data.RecurringTaskDefinitions.ToDictionary(task => task.Id);
        var occurrences = data.RecurringTaskOccurrences.ToDictionary(task => task.Id);
        var issues = data.RecurringMigrationIssues.ToDictionary(issue => issue.DocumentId);
        foreach (var document in data.Documents.Where(document => document.RecurrenceEnabled))
        {
            var defaultSectorIds = data.SectorNames
                .Where(pair => !data.DeletedSectorIds.Contains(pair.Key)
                    && string.Equals(pair.Value, document.Sector, StringComparison.OrdinalIgnoreCase))
                .Select(pair => pair.Key)
                .ToArray();
            // An explicit department wins; otherwise the sector is used only when exactly one
            // non-deleted sector matches by name, so zero or two same-named sectors give 0 and an
            // issue.
            var departmentId = document.RecurrenceDepartmentId > 0
                ? document.RecurrenceDepartmentId
                : defaultSectorIds.Length == 1
                    ? defaultSectorIds[0]
                    : 0;
            if (departmentId <= 0)
            {
                issues[document.Id] = new RecurringMigrationIssue(
                    document.Id,
                    "Select the department for this legacy recurring document.");
                continue;
            }

            if (!CalendarSchedulePolicy.TryWorkDate(document.RecurrenceWorkDate, out var legacyDate))
            {
                issues[document.Id] = new RecurringMigrationIssue(
                    document.Id,
                    "Select the scheduled date for this legacy recurring document.");
                continue;
            }

            // ArgumentException from these checks or from CreateOccurrences becomes an issue with
            // its message; nothing is added before CreateOccurrences succeeds, so a failing
            // document leaves no partial data.
            try
            {
                // Multi-field day groups are preferred; the one-field-per-day map is wrapped into
                // one-element lists.
                var groups = document.RecurrenceDayAreaGroups.Count > 0
                    ? document.RecurrenceDayAreaGroups
                    : document.RecurrenceDayAreaIds.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<Guid>)[pair.Value]);
                if (groups.Count == 0
                    || groups.Values.SelectMany(ids => ids).Any(id => !document.Areas.Any(area => area.Id == id)))
                {
                    throw new ArgumentException("The recurring field assignment needs review.");
                }

                // Series falls back to the template document, then to the document itself.
                var seriesId = document.RecurrenceSeriesId == Guid.Empty
                    ? document.RecurrenceTemplateDocumentId == Guid.Empty ? document.Id : document.RecurrenceTemplateDocumentId
                    : document.RecurrenceSeriesId;
                // Without a stored revision, documents with identical layouts share the same
                // hashed revision.
                var revision = string.IsNullOrWhiteSpace(document.RecurrenceTemplateRevision)
                    ? LayoutRevision(document, groups)
                    : document.RecurrenceTemplateRevision;
                // The id depends only on series and revision, so documents sharing both collapse
                // into one definition and TryAdd keeps the first.
                var definition = new RecurringTaskDefinition
                {
                    Id = RecurringTaskPolicy.StableId($"legacy-task|{seriesId:D}|{revision}"),
                    SeriesId = seriesId,
                    TemplateDocumentId = document.RecurrenceTemplateDocumentId == Guid.Empty
                        ? document.Id
                        : document.RecurrenceTemplateDocumentId,
                    Name = Path.GetFileNameWithoutExtension(document.OriginalFileName),
                    DayAreaBindings = groups.ToDictionary(
                        pair => pair.Key,
                        pair => (IReadOnlyList<Guid>)pair.Value.Distinct().ToArray())
                };
                // The default schedule starts on the Monday of the legacy week: a Wednesday goes
                // (3 + 6) % 7 = 2 days back, a Sunday (0 + 6) % 7 = 6.
                var schedule = document.RecurrenceSchedule ?? new CalendarSchedule
                {
                    StartDate = legacyDate.AddDays(-(((int)legacyDate.DayOfWeek + 6) % 7)),
                    WeekdayMask = document.RecurrenceWeekdayMask
                };
                var migrated = RecurringTaskPolicy.CreateOccurrences(
                    definition,
                    revision,
                    departmentId,
                    schedule,
                    legacyDate);
                definitions.TryAdd(definition.Id, definition);
                foreach (var occurrence in migrated)
                {
                    occurrences.TryAdd(occurrence.Id, occurrence);
                }
            }
            catch (ArgumentException exception)
            {
                issues[document.Id] = new RecurringMigrationIssue(document.Id, exception.Message);
            }
        }

        return data with
        {
            RecurringWorkflowSchemaVersion = 1,
            RecurringTaskDefinitions = definitions.Values.OrderBy(task => task.Id).ToArray(),
            RecurringTaskOccurrences = occurrences.Values.OrderBy(task => task.ScheduledDate).ThenBy(task => task.Id).ToArray(),
            RecurringMigrationIssues = issues.Values.OrderBy(issue => issue.DocumentId).ToArray()
        };
    }

    /// <summary>
    /// Areas, days and field ids are ordered before serializing, so the hash follows the layout
    /// contents, not enumeration order.
    /// </summary>
    private static string LayoutRevision(LANBEVIADocument document, IReadOnlyDictionary<int, IReadOnlyList<Guid>> groups)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            areas = document.Areas.OrderBy(area => area.Id),
            assignments = groups.OrderBy(pair => pair.Key).Select(pair => new
            {
                day = pair.Key,
                areas = pair.Value.Order()
            })
        });
        return $"legacy-layout:{Convert.ToHexString(SHA256.HashData(payload))}";
    }
}
