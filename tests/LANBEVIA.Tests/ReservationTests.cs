using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Tests;

/// <summary>
/// Task reservations: the hub (reservations turned on, which needs its real protector) holds a weekly task due
/// today; the tablet on the platform stand-in opens it and starts signing its field (Sign → name
/// prompt), which reserves the field; a second paired tablet asking the hub for that field is refused
/// until the first leaves the pass without signing.
/// </summary>
[Collection("Essentials")]
public sealed class ReservationTests
{
    [Fact]
    public async Task FieldOpenedForSigningOnOneTabletIsRefusedToAnotherUntilReleased()
    {
        // The hub's protector keeps its key in the secure storage the stand-in host gives, so the host starts first.
        var protector = SecureStorageForTests.Protector();
        using var tabletSpace = new TestWorkspace();
        var host = tabletSpace.StartHost(tablet: true);
        try
        {
            await using var pair = await LanSyncTests.LanPair.StartAsync(protector);
            pair.Hub.SetOnlineReservationsEnabled(true);
            var (occurrence, field) = await PublishWeekAsync(pair.HubSpace);
            TabletJobsTests.PairByAddressAndCode(host, pair.Hub);
            pair.Tablet.ApplyPairingPayload(pair.LoopbackPayload());

            TestWorkspace.Wait(host, "click MobileRefreshButton", screen => screen.Contains("1 document ready"));
            host.Execute("pick MobileDepartmentsView \"Department 1\"");
            host.Execute($"click RecurringTask_{occurrence:N}");
            host.Execute("click MobileToolbarSignButton");
            Assert.Contains("Name for the signature", host.Pending);

            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => pair.Tablet.ReserveRecurringFieldAsync(occurrence, field));
            Assert.Contains("Another device", refused.Message);
            host.Execute("answer cancel");
            TaskReservationCapture? claim = null;
            for (var i = 0; i < 20 && claim is null; i++)
            {
                try { claim = await pair.Tablet.ReserveRecurringFieldAsync(occurrence, field); }
                catch (InvalidOperationException) { await Task.Delay(250); }
            }
            Assert.NotNull(claim);
        }
        finally { TestWorkspace.StopHost(host); }
    }

    /// <summary>A weekly task of a Department 1 template published for today, as the hub stores it.</summary>
    private static async Task<(Guid Occurrence, Guid Field)> PublishWeekAsync(TestWorkspace hub)
    {
        var imported = await hub.ImportWithFieldsAsync("Department 1");
        var template = imported with
        {
            RecurrenceDepartmentId = 1, RecurringTasksEnabled = true, RecurrenceSeriesId = Guid.NewGuid(), RecurrenceTemplateDocumentId = imported.Id
        };
        var today = DateOnly.FromDateTime(DateTime.Today);
        var fields = template.Areas.Select(area => area.Id).ToArray();
        var definition = new RecurringTaskDefinition
        {
            Id = Guid.NewGuid(), SeriesId = template.RecurrenceSeriesId, TemplateDocumentId = template.Id, Name = "Cleaning",
            DayAreaBindings = new Dictionary<int, IReadOnlyList<Guid>> { [(int)today.DayOfWeek] = fields }
        };
        var task = RecurringTaskPolicy.CreateOccurrences(definition, await RecurringTemplateRevision.CreateAsync(template, [definition]), 1,
            new CalendarSchedule { Kind = CalendarScheduleKind.ExactDates, ExactDates = [today] }, today).Single();
        var key = task.WeekKey;
        var data = await hub.Store.LoadAsync();
        await hub.Store.SaveAsync(data with
        {
            Documents = [template], RecurringTaskDefinitions = [definition], RecurringTaskOccurrences = [task],
            RecurringWeekSnapshots = [new RecurringWeekSnapshot(key, template, [definition])]
        });
        return (task.Id, template.Areas.Single(area => area.Kind == SignatureAreaKind.Signature).Id);
    }
}
