using LANBEVIA.Core.Models;

namespace LANBEVIA.App.Services;

public sealed record ContextualCommandInput(
    LANBEVIADocument? Document,
    bool PublicationReady,
    bool DeliveryAvailable,
    bool OutputAvailable,
    string? BlockingReason = null)
{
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
    /// Maps one command and the document's state flags to whether it is primary, enabled, and why
    /// it is disabled; the default arm covers the remaining output command.
    /// </summary>
    internal static ContextualCommandState CreateState(ContextualWorkCommand command, ContextualCommandInput input, bool draft, bool blocked, bool published, bool completed, bool hasOutput, bool selected, int language)
    {
        var (isPrimary, isEnabled, reasonKey) = command switch
        {
            ContextualWorkCommand.Prepare => (draft && !blocked, draft, "draft"),
            ContextualWorkCommand.Publish => (draft && !blocked, draft && input.PublicationReady && !blocked, draft ? "ready" : "draft"),
            ContextualWorkCommand.Deliver => (published && !blocked, (published || completed) && input.DeliveryAvailable && !blocked, "delivery"),
            ContextualWorkCommand.Repair => (blocked, blocked, "repair"),
            _ => (completed && !blocked, hasOutput && input.OutputAvailable, "output")
        };

        // An enabled command has an empty reason; no selection takes priority over every other
        // reason.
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
