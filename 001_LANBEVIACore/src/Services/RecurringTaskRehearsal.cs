/*
 * Builds a self-contained rehearsal data set for publishing a recurring-task document without
 * changing the stored one. It first checks the session's definitions, areas and schedule against
 * the unsigned PDF's page count and throws if publishing is blocked. It then creates a template
 * revision, derives the week key and the occurrences for the given department and date. Finally it
 * returns a published copy of the document with recurrence turned on and signing state cleared,
 * plus the display settings from the input data set.
 */
using UglyToad.PdfPig;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Services;

public static class RecurringTaskRehearsal
{
    public static async Task<LANBEVIADataSet> CreateAsync(LANBEVIADataSet settings, RecurringTaskPreparationSession session, int departmentId, DateOnly date, bool overlapsAcknowledged = false, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var document = session.Document;
        var definitions = session.Definitions;
        // The PDF is opened only to read its page count, and it is disposed before any awaited
        // work.
        using (var pdf = PdfDocument.Open(document.UnsignedCopyPath))
        {
            var validation = RecurringPublishValidation.Validate(definitions, document.Areas, session.Schedule, pdf.NumberOfPages, overlapsAcknowledged);
            // The exception message lists blocking errors and then overlap warnings, one per line.
            if (!validation.CanPublish) throw new InvalidOperationException(string.Join("\n", validation.BlockingErrors.Concat(validation.OverlapWarnings)));
        }
        var revision = await RecurringTemplateRevision.CreateAsync(document, definitions, token);
        // The series id comes from the first definition, so at least one definition is required.
        var week = RecurringTaskPolicy.WeekKey(definitions[0].SeriesId, revision, departmentId, date);
        // Occurrences from all definitions are flattened into one array, in definition order.
        var occurrences = definitions.SelectMany(definition => RecurringTaskPolicy.CreateOccurrences(definition, revision, departmentId, session.Schedule, date)).ToArray();
        // The with-expression leaves the session document untouched. Areas get a fresh read-only
        // copy, and confirmations and signed paths are emptied so the working copy points back to
        // the unsigned PDF.
        var published = document with
        {
            IsPrivateDraft = false,
            TabletDisabled = false,
            SupersededByDocumentId = null,
            RecurrenceEnabled = true,
            RecurringTasksEnabled = true,
            RecurrenceDepartmentId = departmentId,
            RecurrenceSeriesId = week.SeriesId,
            RecurrenceTemplateRevision = revision,
            RecurrenceSchedule = session.Schedule,
            Areas = Array.AsReadOnly(document.Areas.ToArray()),
            Confirmations = [],
            SignedCopyPath = "",
            SignedPayloadHash = "",
            WorkingCopyPath = document.UnsignedCopyPath
        };
        // The result holds only this published document. Sector tile colors are normalized, and
        // the other display settings are copied as they are.
        return new()
        {
            Documents = [published],
            RecurringTaskDefinitions = definitions,
            RecurringTaskOccurrences = Array.AsReadOnly(occurrences),
            RecurringWeekSnapshots = [new RecurringWeekSnapshot(week, published, definitions)],
            RecurringWorkflowSchemaVersion = 2,
            SigningConfirmationText = settings.SigningConfirmationText,
            CheckboxConfirmationText = settings.CheckboxConfirmationText,
            SectorNames = settings.SectorNames,
            SectorIcons = settings.SectorIcons,
            SectorTileColors = DepartmentTileColorPolicy.NormalizeMap(settings.SectorTileColors),
            TabletHeaderText = settings.TabletHeaderText,
            CompanyName = settings.CompanyName,
            LogoImageBase64 = settings.LogoImageBase64,
            LogoFileName = settings.LogoFileName
        };
    }
}
