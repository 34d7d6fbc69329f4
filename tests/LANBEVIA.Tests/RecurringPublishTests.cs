using LANBEVIA.Core.Models;
using LANBEVIA.Core.Publications;
using LANBEVIA.Core.Services;

namespace LANBEVIA.Tests;

public sealed class RecurringPublishTests
{
    /// <summary>
    /// A plan published for another department (as MainPage publishes it) gives a copy that
    /// passes the signing pre-check; the day's task signed on the PC hub closes the week into its PDF.
    /// </summary>
    [Fact]
    public async Task PublishedDepartmentCopyIsSignedAndTheClosedWeekHasItsPdf()
    {
        using var workspace = new TestWorkspace();
        await workspace.Workflow.SetSignedRootFolderAsync(Path.Combine(workspace.Root, "output"));
        var (key, copy) = await PublishTodayAsync(workspace, 1);
        Assert.True((await new LocalSigningPreflight().VerifyForSigningAsync(copy)).IsReady);

        var submission = await CaptureAsync(workspace, key, copy);
        await new RecurringPcDeliveryService(workspace.Store).ReceiveAsync(submission, "pc");
        await new RecurringWeekLifecycle(workspace.Store).CloseWeekAsync(key);

        var data = await workspace.Store.LoadAsync();
        Assert.Equal(RecurringTaskResolution.Closed, data.RecurringTaskOccurrences.Single(item => item.Id == submission.OccurrenceId).Resolution);
        Assert.True(File.Exists(data.RecurringWeekOutputs.Single(item => item.Key == key).Path));
    }

    /// <summary>
    /// "Prepare week" on a released document in its own department publishes a private draft
    /// that replaces it; the live replacement is work (tablet tasks) and its task signs.
    /// </summary>
    [Fact]
    public async Task PreparedWeekInTheOwnDepartmentSignsOnTheLiveReplacement()
    {
        using var workspace = new TestWorkspace();
        var (key, replacement) = await PublishTodayAsync(workspace, 0);
        var data = await workspace.Store.LoadAsync();
        Assert.Contains(data.Documents, item => item.SupersededByDocumentId == replacement.Id);
        Assert.True(PublishedDocumentWithdrawalPolicy.CanStartNewWork(data, replacement));

        Assert.Equal(key.TemplateRevision, (await CaptureAsync(workspace, key, replacement)).TemplateRevision);
    }

    /// <summary>Departments Finance and Kitchen, a document with fields in Finance, today's plan published for one of them.</summary>
    private static async Task<(RecurringWeekKey Key, LANBEVIADocument Document)> PublishTodayAsync(TestWorkspace workspace, int department)
    {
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
        var key = (await workspace.Workflow.PublishRecurringTaskPlanAsync(prepared.Document.Id, [departments[department]],
            schedule, [definition], CalendarSchedulePolicy.FirstDate(schedule), true)).Single();
        await new RecurringWeekLifecycle(workspace.Store).EnsureScheduledWeeksAsync(today);
        var data = await workspace.Store.LoadAsync();
        return (key, data.Documents.Single(item => item.RecurrenceSeriesId == key.SeriesId && item.RecurrenceDepartmentId == key.DepartmentId));
    }

    /// <summary>The hub records its own capture of the week's task the way LanSyncService.PushRecurringAsync does.</summary>
    private static async Task<RecurringTaskSubmission> CaptureAsync(TestWorkspace workspace, RecurringWeekKey key, LANBEVIADocument document)
    {
        var occurrence = (await workspace.Store.LoadAsync()).RecurringTaskOccurrences.Single(item => item.WeekKey == key);
        return await new RecurringTaskWorkflowService(workspace.Store).CaptureForDeliveryAsync(occurrence.Id, new SignatureConfirmation
        {
            AreaId = document.Areas.Single(area => area.Kind == SignatureAreaKind.Signature).Id, SignerName = "Anna Berger",
            SignatureImageBase64 = TestWorkspace.SignatureInk(), ConfirmedAt = DateTimeOffset.Now, DeviceId = "pc",
            ExpectedDocumentRevision = key.TemplateRevision, CheckedAreaIds = []
        });
    }
}
