/*
 * Holds the editable setup of recurring tasks for one document, where each task definition maps
 * scheduled day numbers to the ids of PDF areas active on that day. The constructor fixes the
 * template and series ids that every definition must carry. Callers then pick a day and a task,
 * and RenameTask, AssignField and RemoveField rewrite only the selected task through Replace.
 * Every stored definition passes through Freeze, so callers see read-only copies.
 */
using LANBEVIA.Core.Models;
using System.Collections.ObjectModel;

namespace LANBEVIA.Core.Services;

public sealed class RecurringTaskPreparationSession
{
    /// <summary>
    /// Kept in insertion order; the first entry becomes the selected task after construction.
    /// </summary>
    private readonly List<RecurringTaskDefinition> _definitions;
    private readonly Guid _seriesId;
    private readonly Guid _templateId;

    public LANBEVIADocument Document { get; private set; }
    public CalendarSchedule Schedule { get; }
    public IReadOnlyList<int> Days { get; }
    public int SelectedDay { get; private set; }
    public Guid SelectedTaskId { get; private set; }
    public IReadOnlyList<RecurringTaskDefinition> Definitions =>
        _definitions.Select(Freeze).ToArray().AsReadOnly();
    public IReadOnlyList<Guid> ActiveAreaIds =>
        SelectedTask.DayAreaBindings.GetValueOrDefault(SelectedDay, []).ToArray().AsReadOnly();
    public string SelectedTaskName => SelectedTask.Name;
    /// <summary>
    /// Single throws unless exactly one match exists; the constructor rejects duplicate ids and
    /// SelectTask checks membership.
    /// </summary>
    private RecurringTaskDefinition SelectedTask =>
        _definitions.Single(item => item.Id == SelectedTaskId);

    public RecurringTaskPreparationSession(
        LANBEVIADocument document,
        CalendarSchedule schedule,
        IReadOnlyList<RecurringTaskDefinition> definitions)
    {
        Document = document;
        // An empty template id means the document is itself the template.
        _templateId = document.RecurrenceTemplateDocumentId == Guid.Empty
            ? document.Id
            : document.RecurrenceTemplateDocumentId;
        Schedule = CalendarSchedulePolicy.Normalize(schedule);
        // Days 1 through 6 are tested before 0, so 0 always comes last; a mask of 5 (bits 0 and 2)
        // gives Days [2, 0].
        Days = new[] { 1, 2, 3, 4, 5, 6, 0 }.Where(day => (Schedule.WeekdayMask & (1 << day)) != 0)
            .ToArray()
            .AsReadOnly();
        // Indexing throws unless the normalized mask has at least one of these seven bits set.
        SelectedDay = Days[0];
        // The document's own series id wins, then the first definition's, and a new id is
        // generated only when both are missing.
        var requestedSeriesId = document.RecurrenceSeriesId != Guid.Empty
            ? document.RecurrenceSeriesId
            : definitions.FirstOrDefault()?.SeriesId;
        _seriesId = requestedSeriesId ?? Guid.NewGuid();
        _definitions = definitions.Select(Freeze).ToList();
        // Rejects any definition from another template or series, and any repeated task id.
        if (_definitions.Any(item => item.TemplateDocumentId != _templateId || item.SeriesId != _seriesId) ||
            _definitions.Select(item => item.Id).Distinct().Count() != _definitions.Count)
        {
            throw new ArgumentException("The preparation tasks belong to another document.", nameof(definitions));
        }

        if (_definitions.Count == 0)
        {
            // An empty input still gets one default task, which AddTask also selects.
            AddTask("Task 1");
        }
        else
        {
            SelectedTaskId = _definitions[0].Id;
        }
    }

    public void SelectDay(int day)
    {
        if (!Days.Contains(day)) throw new ArgumentException("This day is not scheduled.", nameof(day));
        SelectedDay = day;
    }

    public bool NextDay()
    {
        // SelectedDay is always in Days, so the index is valid; at the last day this returns false
        // instead of wrapping.
        var currentIndex = Days.ToList().IndexOf(SelectedDay);
        if (currentIndex == Days.Count - 1) return false;
        SelectedDay = Days[currentIndex + 1];
        return true;
    }

    public void SelectTask(Guid taskId)
    {
        if (_definitions.All(item => item.Id != taskId))
            throw new ArgumentException("The task is not part of this preparation.", nameof(taskId));
        SelectedTaskId = taskId;
    }

    public Guid AddTask(string name)
    {
        var task = new RecurringTaskDefinition
        {
            Id = Guid.NewGuid(),
            SeriesId = _seriesId,
            TemplateDocumentId = _templateId,
            Name = name,
            DayAreaBindings = new Dictionary<int, IReadOnlyList<Guid>>()
        };
        _definitions.Add(Freeze(task));
        SelectedTaskId = task.Id;
        return task.Id;
    }

    public void RenameTask(string name) => Replace(SelectedTask with { Name = name });

    public void AssignField(Guid areaId)
    {
        // The area must exist in the current Document, which UpdateDocument can replace.
        if (Document.Areas.All(area => area.Id != areaId))
            throw new ArgumentException("The field is missing from the PDF.", nameof(areaId));
        var task = SelectedTask;
        var bindings = task.DayAreaBindings.ToDictionary();
        // Distinct makes assigning the same area twice a no-op: [a] plus a stays [a].
        bindings[SelectedDay] = bindings.GetValueOrDefault(SelectedDay, [])
            .Append(areaId).Distinct().ToArray();
        Replace(task with { DayAreaBindings = bindings });
    }

    public void RemoveField(Guid areaId)
    {
        var task = SelectedTask;
        var bindings = task.DayAreaBindings.ToDictionary();
        var remainingAreaIds = bindings.GetValueOrDefault(SelectedDay, [])
            .Where(id => id != areaId)
            .ToArray();
        // Dropping the key keeps empty days out of the bindings.
        if (remainingAreaIds.Length == 0)
            bindings.Remove(SelectedDay);
        else
            bindings[SelectedDay] = remainingAreaIds;
        Replace(task with { DayAreaBindings = bindings });
    }

    public void UpdateDocument(LANBEVIADocument document)
    {
        // Only a newer copy of the same document is accepted; existing bindings are not rechecked
        // against its areas.
        if (document.Id != Document.Id)
            throw new ArgumentException("The document changed during preparation.", nameof(document));
        Document = document;
    }

    /// <summary>
    /// The id always exists because callers pass SelectedTask with changed fields.
    /// </summary>
    private void Replace(RecurringTaskDefinition task) =>
        _definitions[_definitions.FindIndex(item => item.Id == task.Id)] = Freeze(task);

    /// <summary>
    /// Copies every binding list into an array and wraps the map in a read-only dictionary.
    /// </summary>
    private static RecurringTaskDefinition Freeze(RecurringTaskDefinition task) =>
        task with
        {
            DayAreaBindings = new ReadOnlyDictionary<int, IReadOnlyList<Guid>>(
                task.DayAreaBindings.ToDictionary(
                    pair => pair.Key,
                    pair => (IReadOnlyList<Guid>)pair.Value.ToArray().AsReadOnly()))
        };
}
