using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Services;

public sealed partial class DocumentWorkflowService
{
    /// <summary>
    /// A published document is prepared through its private draft; the series' current task
    /// definitions are handed over re-bound to the prepared document's template.
    /// </summary>
    public async Task<(LANBEVIADocument Document, IReadOnlyList<RecurringTaskDefinition> Definitions)>
        PrepareRecurringTaskPlanAsync(Guid documentId, CalendarSchedule schedule, CancellationToken token = default)
    {
        CalendarSchedulePolicy.Normalize(schedule);
        var data = await LoadAsync(token);
        // Single throws when no document, or more than one, has this id.
        var source = data.Documents.Single(document => document.Id == documentId);
        // A published source yields a new private draft as the returned document, yet the task
        // definitions below are still read from the source itself.
        var document = HistoryPublished(source) ? await CreatePrivateDraftAsync(source.Id, token) : source;
        // An empty RecurrenceTemplateDocumentId means the document is its own template.
        var templateId = document.RecurrenceTemplateDocumentId == Guid.Empty ? document.Id : document.RecurrenceTemplateDocumentId;
        // Each definition is a record copy with only TemplateDocumentId replaced. The array fixes
        // the list so the query never runs again.
        return (document, HistoryTaskDefinitions(data, source).Select(item => item with { TemplateDocumentId = templateId }).ToArray());
    }

    public Task<IReadOnlyList<RecurringWeekKey>> PublishRecurringTaskPlanAsync(Guid documentId,
        IReadOnlyList<int> departmentIds, CalendarSchedule schedule, IReadOnlyList<RecurringTaskDefinition> definitions,
        DateOnly weekDate, bool overlapsAcknowledged = false, CancellationToken token = default) =>
        new RecurringTaskPublicationService(_store).PublishForDepartmentsAsync(documentId, departmentIds, schedule,
            definitions, weekDate, overlapsAcknowledged, token);
}
