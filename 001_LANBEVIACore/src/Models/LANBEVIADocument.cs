/*
 * Immutable record describing one document: its file copies, workflow and tablet flags, signing
 * results, recurrence settings, signature areas and confirmations. Every property is init-only, so
 * a changed document is a new copy made with a with-expression. String and collection properties
 * start as empty values rather than null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LANBEVIA.Core.Models;

/// <summary>
/// Record equality compares each property value, but the list and dictionary properties compare by
/// reference. Two documents holding equal but separate collections are therefore not equal.
/// </summary>
public sealed record LANBEVIADocument
{
    /// <summary>
    /// Each new instance gets a fresh random Guid unless an initializer or the deserializer
    /// supplies one.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string OriginalFileName { get; init; } = string.Empty;
    public string OriginalExtension { get; init; } = string.Empty;
    public string Sector { get; init; } = "Allgemein";
    public string WorkingCopyPath { get; init; } = string.Empty;
    public string UnsignedCopyPath { get; init; } = string.Empty;
    public string SignedCopyPath { get; init; } = string.Empty;
    public bool OutputDeliveryPending { get; init; }
    public bool TabletDisabled { get; init; }
    public bool TabletReleaseApproved { get; init; }
    public int WorkflowOrder { get; init; }
    public bool IsPrivateDraft { get; init; }
    public Guid? DraftSourceDocumentId { get; init; }
    public Guid? SupersededByDocumentId { get; init; }
    public string SignedPayloadHash { get; init; } = string.Empty;
    public long SignedPayloadSizeBytes { get; init; }
    public Guid LastSignedQueueItemId { get; init; }
    public IReadOnlyList<WorkflowException> WorkflowExceptions { get; init; } = [];
    public DocumentStatus Status { get; init; }
    /// <summary>
    /// Both timestamps default to construction time in UTC. A with-expression copies them
    /// unchanged, so UpdatedAt moves only when it is set explicitly.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? SignedAt { get; init; }
    public string SignatureInkColor { get; init; } = "#000000";
    public string ConfirmationText { get; init; } = string.Empty;
    public bool RecurrenceEnabled { get; init; }
    public bool RecurringTasksEnabled { get; init; }
    /// <summary>
    /// These three ids default to Guid.Empty, whereas the optional ids above use null.
    /// </summary>
    public Guid RecurrenceSeriesId { get; init; } = Guid.Empty;
    public Guid RecurrenceTemplateDocumentId { get; init; } = Guid.Empty;
    public Guid RecurrenceSourceDocumentId { get; init; } = Guid.Empty;
    public int RecurrenceDepartmentId { get; init; }
    public string RecurrenceTemplateRevision { get; init; } = string.Empty;
    public RecurringWeekKey RecurringOutputWeek { get; init; }

    /// <summary>
    /// System.Text.Json leaves this property out while it holds 0. Reading JSON without it yields 0
    /// again, so a round trip keeps the value.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public long RecurringOutputRevision { get; init; }
    public IReadOnlyDictionary<Guid, IReadOnlyList<Guid>> ConfirmationAreaBindings { get; init; } =
        new Dictionary<Guid, IReadOnlyList<Guid>>();
    public int RecurrenceWeekdayMask { get; init; }
    public CalendarSchedule RecurrenceSchedule { get; init; }
    public string RecurrenceWorkDate { get; init; } = string.Empty;
    public int RecurrenceSequence { get; init; }
    public IReadOnlyDictionary<int, Guid> RecurrenceDayAreaIds { get; init; } =
        new Dictionary<int, Guid>();
    public IReadOnlyDictionary<int, IReadOnlyList<Guid>> RecurrenceDayAreaGroups { get; init; } =
        new Dictionary<int, IReadOnlyList<Guid>>();
    /// <summary>
    /// Array.Empty returns a shared empty array, so a default document allocates nothing here.
    /// </summary>
    public IReadOnlyList<SignatureArea> Areas { get; init; } = Array.Empty<SignatureArea>();
    public IReadOnlyList<SignatureConfirmation> Confirmations { get; init; } = Array.Empty<SignatureConfirmation>();
}
