/*
 * Decides, for the selected document, which workflow commands are primary, which are enabled and
 * why the rest are disabled. Evaluate reduces the document and input to flags for selected, draft,
 * blocked, published, completed and has-output. It then calls CreateState once per command value,
 * which maps those flags to a state with captions and reasons from RoadmapWorkText.
 */
using LANBEVIA.Core.Models;

namespace LANBEVIA.App.Services;

public sealed record ContextualCommandInput(
    LANBEVIADocument? Document,
    bool PublicationReady,
    bool DeliveryAvailable,
    bool OutputAvailable,
    string? BlockingReason = null)
{
    /// <summary>
    /// Both are set by the caller. NeedsPublication makes a document count as a draft, and
    /// HasPendingWork makes a document that is neither draft nor completed count as published.
    /// </summary>
    public bool NeedsPublication { get; init; }
    public bool HasPendingWork { get; init; }
}

public sealed record ContextualCommandState(
    ContextualWorkCommand Command,
    bool IsPrimary,
    bool IsEnabled,
    string Caption,
    string DisabledReason);

public static class ContextualCommandPolicy
{
    /// <summary>
    /// One state per command, in enum order. A document is a draft while it is private or still
    /// waits for tablet release; an open workflow exception blocks it like a blocking reason.
    /// </summary>
    public static IReadOnlyList<ContextualCommandState> Evaluate(ContextualCommandInput input, int language)
    {
        var document = input.Document;
        var selected = document is not null;
        var draft = document is not null && (document.IsPrivateDraft || input.NeedsPublication);
        var blocked = document is not null && (!string.IsNullOrWhiteSpace(input.BlockingReason)
            || document.WorkflowExceptions.Any(exception => exception.ResolvedAt is null));
        // Draft wins over status: a private draft marked Signed is not completed, and being
        // completed in turn rules out being published.
        var completed = document is not null && !draft && document.Status is DocumentStatus.Signed or DocumentStatus.Synced;
        var published = document is not null && !draft && !completed && (input.HasPendingWork || document.Status == DocumentStatus.ReadyToSign);
        var hasOutput = document is not null && !string.IsNullOrWhiteSpace(document.SignedCopyPath);
        // When the block comes only from an unresolved workflow exception, a generic issue text is
        // filled in so that Publish and Deliver still show a reason.
        var stated = blocked && string.IsNullOrWhiteSpace(input.BlockingReason)
            ? input with { BlockingReason = RoadmapWorkText.Issue(language, "") }
            : input;
        return Enum.GetValues<ContextualWorkCommand>()
            .Select(command => CreateState(command, stated, draft, blocked, published, completed, hasOutput, selected, language))
            .ToArray();
    }

    internal static ContextualCommandState CreateState(ContextualWorkCommand command, ContextualCommandInput input, bool draft, bool blocked, bool published, bool completed, bool hasOutput, bool selected, int language)
    {
        // The last arm covers any command not listed, and its enablement ignores blocking. Deliver
        // stays enabled for completed documents but is primary only while the document is
        // published.
        var (isPrimary, isEnabled, reasonKey) = command switch
        {
            ContextualWorkCommand.Prepare => (draft && !blocked, draft, "draft"),
            ContextualWorkCommand.Publish => (draft && !blocked, draft && input.PublicationReady && !blocked, draft ? "ready" : "draft"),
            ContextualWorkCommand.Deliver => (published && !blocked, (published || completed) && input.DeliveryAvailable && !blocked, "delivery"),
            ContextualWorkCommand.Repair => (blocked, blocked, "repair"),
            _ => (completed && !blocked, hasOutput && input.OutputAvailable, "output")
        };

        // With no document, every disabled command shows the selection reason. Otherwise a blocked
        // Publish or Deliver shows the blocking reason, and the rest use their own key.
        var disabledReason = isEnabled
            ? ""
            : !selected
                ? RoadmapWorkText.Reason(language, "selection")
                : blocked && command is ContextualWorkCommand.Publish or ContextualWorkCommand.Deliver
                    ? input.BlockingReason
                    : RoadmapWorkText.Reason(language, reasonKey);

        return new ContextualCommandState(command, isPrimary, isEnabled, RoadmapWorkText.Command(language, command.ToString()), disabledReason);
    }
}
