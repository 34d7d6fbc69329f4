using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Tests;

/// <summary>
/// Job 17: two paired tablets ask the hub (reservations turned on, which needs its real protector)
/// for the same field of a published weekly task over the LAN reservation-acquire/release path.
/// </summary>
[Collection("Essentials")]
public sealed class ReservationTests
{
    [Fact]
    public async Task FieldReservedOnOneTabletIsRefusedToAnotherUntilReleased()
    {
        await using var pair = await LanSyncTests.LanPair.StartAsync(SecureStorageForTests.Protector());
        pair.Hub.SetOnlineReservationsEnabled(true);
        var (occurrence, field) = await PublishWeekAsync(pair.HubSpace);
        using var otherSpace = new TestWorkspace();
        await using var other = new LanSyncService(otherSpace.Store, isHubOverride: false, protector: NoOpLocalDataProtector.Instance);
        pair.Tablet.ApplyPairingPayload(pair.LoopbackPayload());
        other.ApplyPairingPayload(pair.LoopbackPayload());

        var claim = await pair.Tablet.ReserveRecurringFieldAsync(occurrence, field);
        Assert.NotNull(claim);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => other.ReserveRecurringFieldAsync(occurrence, field));
        Assert.Contains("Another device", refused.Message);

        await pair.Tablet.ReleaseRecurringReservationAsync(occurrence, field, claim!);
        Assert.NotNull(await other.ReserveRecurringFieldAsync(occurrence, field));
    }

    /// <summary>A weekly task of the Finance template published for Monday, as the hub stores it.</summary>
    private static async Task<(Guid Occurrence, Guid Field)> PublishWeekAsync(TestWorkspace hub)
    {
        var template = (await hub.ImportWithFieldsAsync()) with { RecurrenceDepartmentId = 1 };
        var monday = new DateOnly(2026, 12, 14);
        var fields = template.Areas.Select(area => area.Id).ToArray();
        var definition = new RecurringTaskDefinition
        {
            Id = Guid.NewGuid(), SeriesId = Guid.NewGuid(), TemplateDocumentId = template.Id, Name = "Cleaning",
            DayAreaBindings = new Dictionary<int, IReadOnlyList<Guid>> { [(int)DayOfWeek.Monday] = fields }
        };
        var key = RecurringTaskPolicy.WeekKey(definition.SeriesId, await RecurringTemplateRevision.CreateAsync(template, [definition]), 1, monday);
        var task = new RecurringTaskOccurrence
        {
            Id = Guid.NewGuid(), DefinitionId = definition.Id, WeekKey = key, ScheduledDate = monday,
            RequiredAreaIds = fields, Resolution = RecurringTaskResolution.Open
        };
        var data = await hub.Store.LoadAsync();
        await hub.Store.SaveAsync(data with
        {
            Documents = [template], RecurringTaskDefinitions = [definition], RecurringTaskOccurrences = [task],
            RecurringWeekSnapshots = [new RecurringWeekSnapshot(key, template, [definition])]
        });
        return (task.Id, template.Areas.Single(area => area.Kind == SignatureAreaKind.Signature).Id);
    }
}
