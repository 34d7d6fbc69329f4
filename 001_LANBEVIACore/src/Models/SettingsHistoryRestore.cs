/*
 * Immutable records describe a settings change history, where each entry holds a target with
 * before and after values. A restore request pairs an entry with the current value it expects and
 * a head id. A handler takes such a request and returns a status with an optional new current
 * value.
 */
namespace LANBEVIA.Core.Models;

public sealed record SettingsHistoryFieldDefaults(double Width, double Height);

public sealed record SettingsHistoryValue
{
    public string? Text { get; init; }
    public bool? Visible { get; init; }
    public SettingsHistoryLogo? Logo { get; init; }
    public SettingsHistoryFieldDefaults? FieldDefaults { get; init; }
    public CalendarSchedule? Schedule { get; init; }
}

public sealed record SettingsHistorySetting(
    SettingsHistoryTarget Target,
    SettingsHistoryValue Value);

public sealed record SettingsHistoryEntry(
    Guid Id,
    DateTimeOffset ChangedAt,
    SettingsHistoryTarget Target,
    SettingsHistoryValue Before,
    SettingsHistoryValue After,
    Guid? RestoresEntryId = null);

public sealed record SettingsHistoryCurrent(
    SettingsHistoryValue Value,
    string Revision = "",
    bool IsPublished = false);

public sealed record SettingsHistoryRestoreResult(
    SettingsHistoryRestoreStatus Status,
    SettingsHistoryCurrent? Current = null);

public sealed class SettingsHistoryRestoreRequest
{
    /// <summary>
    /// The internal constructor lets only code in this assembly build requests.
    /// </summary>
    internal SettingsHistoryRestoreRequest(
        SettingsHistoryEntry entry,
        SettingsHistoryCurrent current,
        Guid headId)
    {
        Entry = entry;
        ExpectedCurrent = current;
        ObservedHeadId = headId;
    }

    public SettingsHistoryEntry Entry { get; }
    public SettingsHistoryTarget Target => Entry.Target;
    /// <summary>
    /// Restoring an entry returns to the value held before its change, so the Before snapshot is
    /// the value to apply.
    /// </summary>
    public SettingsHistoryValue DesiredValue => Entry.Before;
    public SettingsHistoryCurrent ExpectedCurrent { get; }

    /// <summary>
    /// This is true only for a published current value whose target is a schedule, or field
    /// defaults with a non-empty document id.
    /// </summary>
    public bool RequiresNewRevision =>
        ExpectedCurrent.IsPublished
        && (Target.Kind == SettingsHistoryKind.Schedule
            || (Target.Kind == SettingsHistoryKind.FieldDefaults
                && Target.DocumentId != Guid.Empty));

    internal Guid ObservedHeadId { get; }
}

public sealed record SettingsHistoryRestoreHandler(
    Func<SettingsHistoryRestoreRequest, CancellationToken, Task<SettingsHistoryRestoreResult>> ApplyAsync,
    bool SupportsPublishedRevisions = false);
