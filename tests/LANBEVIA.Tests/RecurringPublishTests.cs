using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;

namespace LANBEVIA.Tests;

public sealed class RecurringPublishTests
{
    /// <summary>
    /// Job 12: a plan published for another department (as MainPage publishes it) gives a copy that
    /// passes the signing pre-check; the day's task signed on the PC hub closes the week into its PDF.
    /// </summary>
    [Fact]
    public async Task PublishedDepartmentCopyIsSignedAndTheClosedWeekHasItsPdf()
    {
        using var workspace = new TestWorkspace();
        await workspace.Workflow.SetSignedRootFolderAsync(Path.Combine(workspace.Root, "output"));
        var departments = await workspace.Workflow.CreateDepartmentsAsync(0, ["Finance", "Kitchen"]);
        var document = await workspace.ImportWithFieldsAsync("Finance");
        var today = DateOnly.FromDateTime(DateTime.Today);
        var schedule = new CalendarSchedule { Kind = CalendarScheduleKind.ExactDates, ExactDates = [today] };
        var prepared = await workspace.Workflow.PrepareRecurringTaskPlanAsync(document.Id, schedule);
        var definition = new RecurringTaskDefinition
        {
            Id = Guid.NewGuid(), SeriesId = Guid.NewGuid(), TemplateDocumentId = prepared.Document.Id, Name = "Cleaning",
            DayAreaBindings = new Dictionary<int, IReadOnlyList<Guid>>
            {
                [(int)today.DayOfWeek] = prepared.Document.Areas.Select(area => area.Id).ToArray()
            }
        };
        var key = (await workspace.Workflow.PublishRecurringTaskPlanAsync(prepared.Document.Id, [departments[1]],
            schedule, [definition], CalendarSchedulePolicy.FirstDate(schedule), true)).Single();
        await new RecurringWeekLifecycle(workspace.Store).EnsureScheduledWeeksAsync(today);
        var data = await workspace.Store.LoadAsync();
        var copy = data.Documents.Single(item => item.RecurrenceSeriesId == key.SeriesId && item.RecurrenceDepartmentId == key.DepartmentId);
        Assert.True((await new LocalSigningPreflight().VerifyForSigningAsync(copy)).IsReady);

        // The hub records its own capture the way LanSyncService.PushRecurringAsync does.
        var occurrence = data.RecurringTaskOccurrences.Single(item => item.WeekKey == key);
        var submission = await new RecurringTaskWorkflowService(workspace.Store).CaptureForDeliveryAsync(occurrence.Id, new SignatureConfirmation
        {
            AreaId = copy.Areas.Single(area => area.Kind == SignatureAreaKind.Signature).Id, SignerName = "Anna Berger",
            SignatureImageBase64 = TestWorkspace.SignatureInk(), ConfirmedAt = DateTimeOffset.Now, DeviceId = "pc",
            ExpectedDocumentRevision = key.TemplateRevision, CheckedAreaIds = []
        });
        await new RecurringPcDeliveryService(workspace.Store).ReceiveAsync(submission, "pc");
        await new RecurringWeekLifecycle(workspace.Store).CloseWeekAsync(key);

        data = await workspace.Store.LoadAsync();
        Assert.Equal(RecurringTaskResolution.Closed, data.RecurringTaskOccurrences.Single(item => item.Id == occurrence.Id).Resolution);
        Assert.True(File.Exists(data.RecurringWeekOutputs.Single(item => item.Key == key).Path));
    }
}
