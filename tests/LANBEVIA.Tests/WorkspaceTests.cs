/*
 * Tests two workspace features against a real store in a temporary folder. The first saves company
 * name "Alpha", snapshots the settings, saves "Beta", and records the difference as history;
 * restoring that entry writes "Alpha" back. The second writes a recurring definition and its
 * Monday occurrence straight into the store, then drives RecurringWeekLifecycle through a refused
 * close, a miss and a reopen.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Tests;

public sealed class WorkspaceTests
{
    [Fact]
    public async Task SettingsHistoryRestoresAnEarlierCompanyName()
    {
        using var workspace = new TestWorkspace();
        var adapter = new SettingsHistoryWorkflowAdapter(workspace.Workflow);
        var history = new SettingsHistoryService(workspace.Store);
        await workspace.Workflow.SetCompanyNameAsync("Alpha");
        var before = await adapter.CaptureAsync();
        await workspace.Workflow.SetCompanyNameAsync("Beta");
        var changes = await history.RecordChangesAsync(before, await adapter.CaptureAsync());

        // Only the company name changed between the snapshots, so exactly one history entry is
        // expected.
        var entry = Assert.Single(changes);
        var request = await history.PrepareRestoreAsync(entry.Id, adapter.ReadCurrentAsync!);
        var result = await history.RestoreAsync(request!, adapter.ReadCurrentAsync!, adapter.Handler);

        Assert.Equal(SettingsHistoryRestoreStatus.Applied, result.Status);
        Assert.Equal("Alpha", (await workspace.Store.LoadAsync()).CompanyName);
    }

    [Fact]
    public async Task RecurringWeekClosesOnlyWhenReceivedAndReopensMissedTasks()
    {
        using var workspace = new TestWorkspace();
        var template = await workspace.ImportWithFieldsAsync();
        // 14 December 2026 is a Monday, which matches the Monday binding in the definition below.
        var monday = new DateOnly(2026, 12, 14);
        var fields = template.Areas.Select(area => area.Id).ToArray();
        // Every field of the template (one signature and one date) is bound to Monday.
        var definition = new RecurringTaskDefinition
        {
            Id = Guid.NewGuid(), SeriesId = Guid.NewGuid(), TemplateDocumentId = template.Id, Name = "Cleaning",
            DayAreaBindings = new Dictionary<int, IReadOnlyList<Guid>> { [(int)DayOfWeek.Monday] = fields }
        };
        // The same key is stored on the occurrence and later passed to CloseWeekAsync and
        // ReopenWeekAsync.
        var key = RecurringTaskPolicy.WeekKey(definition.SeriesId, "rev-1", 1, monday);
        var task = new RecurringTaskOccurrence
        {
            Id = Guid.NewGuid(), DefinitionId = definition.Id, WeekKey = key, ScheduledDate = monday,
            RequiredAreaIds = fields, Resolution = RecurringTaskResolution.Open
        };
        var data = await workspace.Store.LoadAsync();
        // The store is written directly: all documents get department 1, and the new definition
        // and occurrence replace any existing ones.
        await workspace.Store.SaveAsync(data with
        {
            Documents = data.Documents.Select(item => item with { RecurrenceDepartmentId = 1 }).ToArray(),
            RecurringTaskDefinitions = [definition], RecurringTaskOccurrences = [task]
        });
        var lifecycle = new RecurringWeekLifecycle(workspace.Store);

        // The week cannot close while its only occurrence is still Open with no fields received.
        await Assert.ThrowsAsync<InvalidOperationException>(() => lifecycle.CloseWeekAsync(key));
        await lifecycle.MarkMissedAsync(task.Id);
        Assert.Equal(RecurringTaskResolution.Missed, (await workspace.Store.LoadAsync()).RecurringTaskOccurrences.Single().Resolution);

        // Reopening the week sets the missed occurrence back to Open.
        await lifecycle.ReopenWeekAsync(key);
        Assert.Equal(RecurringTaskResolution.Open, (await workspace.Store.LoadAsync()).RecurringTaskOccurrences.Single().Resolution);
    }
}
