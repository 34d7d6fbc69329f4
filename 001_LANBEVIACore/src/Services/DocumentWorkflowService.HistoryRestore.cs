/*
 * Retargets a published document to its replacement and restores single settings-history values.
 * The retarget path rechecks both publication identities inside a store mutation, adds a
 * replacement history entry to that same plan, and passes freshly loaded data to a caller-supplied
 * continuation. The restore path loads the data set and resolves the target's history head
 * document. It compares the live value with the caller's expected value, refuses while the
 * document family is in conflict, and applies the desired value through a setter chosen by target
 * kind. It then rereads the value to confirm the change, reporting the outcome as a status rather
 * than an exception.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Services;

public sealed partial class DocumentWorkflowService
{
    /// <summary>
    /// Identities are checked against the planned data inside the mutation, so a pair that changed
    /// since the caller looked raises StoreConflictException instead of recording history for a
    /// different pair.
    /// </summary>
    public async Task<LANBEVIADataSet> RetargetPublishedReplacementAsync(
        Guid oldId,
        Guid newId,
        Func<LANBEVIADataSet, Task<LANBEVIADataSet>> attach,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(attach);
        await _store.MutateAsync(async (planned, ct) =>
        {
            var old = RequirePublishedIdentity(planned, oldId);
            var replacement = RequirePublishedIdentity(planned, newId);
            // The pair must still point at each other: the old document is superseded by newId,
            // the replacement was drafted from oldId, and the replacement is neither a private
            // draft nor unreleased for tablets; identical ids are refused.
            if (oldId == newId ||
                old.SupersededByDocumentId != newId ||
                replacement.DraftSourceDocumentId != oldId ||
                replacement.IsPrivateDraft ||
                !replacement.TabletReleaseApproved)
            {
                throw new StoreConflictException("Replacement publication identity changed.");
            }
            return await AddReplacementHistoryToPlanAsync(planned, oldId, newId, ct);
        }, token);
        // attach runs only after the mutation has finished, on a new load rather than on the plan,
        // and its result is returned unchanged.
        return await attach(await _store.LoadAsync(token));
    }

    /// <summary>
    /// Adds the replacement history entry of a publication to the plan that is about to be saved,
    /// so the retired source and its history are written together. An identical entry leaves the
    /// plan unchanged; another revision for the same old document is a conflict.
    /// </summary>
    internal static async Task<LANBEVIADataSet> AddReplacementHistoryToPlanAsync(
        LANBEVIADataSet plan,
        Guid oldId,
        Guid newId,
        CancellationToken token)
    {
        // Both revisions are read from the plan about to be saved, so the history matches what is
        // written; RequirePublishedIdentity also fails here if either document is not published in
        // the plan.
        string oldRevision = await PublishedRevisionAsync(plan, RequirePublishedIdentity(plan, oldId), token);
        string newRevision = await PublishedRevisionAsync(plan, RequirePublishedIdentity(plan, newId), token);
        // A null list counts as empty; SingleOrDefault throws if two queued entries already share
        // this old id.
        var queued = (plan.PublishedDocumentReplacements ?? Array.Empty<PublishedDocumentReplacement>())
            .SingleOrDefault(item => item.OldDocumentId == oldId);
        if (queued is not null)
        {
            // A retry with the same new id and both revisions is idempotent and returns the plan
            // as is; any difference is a conflict.
            if (queued.NewDocumentId != newId ||
                queued.OldTemplateRevision != oldRevision ||
                queued.NewTemplateRevision != newRevision)
                throw new StoreConflictException("Replacement history already contains another revision.");
            return plan;
        }
        var history = new PublishedDocumentReplacement
        {
            OldDocumentId = oldId,
            NewDocumentId = newId,
            OldTemplateRevision = oldRevision,
            NewTemplateRevision = newRevision,
            Reason = "Published replacement",
            RecordedAt = DateTimeOffset.UtcNow
        };
        // The with expression yields a new data set whose replacement list is rebuilt with the
        // entry appended, leaving the passed plan's list in place.
        return plan with
        {
            PublishedDocumentReplacements = new AppendOnlyList<PublishedDocumentReplacement>(
                (plan.PublishedDocumentReplacements ?? Array.Empty<PublishedDocumentReplacement>())
                .Append(history).ToArray())
        };
    }

    public async Task<SettingsHistoryRestoreResult> RestoreSettingsHistoryAsync(
        SettingsHistoryRestoreRequest request,
        SettingsHistoryRememberedFieldPreferences preferences,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(request);
        ValidateHistoryTarget(request.Target);
        var data = await _store.LoadAsync(token);
        // An empty document id means the target is not tied to a document; source stays null,
        // which is what lets the FieldDefaults case below apply.
        var source = request.Target.DocumentId == Guid.Empty
            ? null
            : HistoryHead(data, request.Target.DocumentId);
        // A published head whose unsigned copy is missing cannot be restored, and nothing is read
        // or written.
        if (source is not null && HistoryPublished(source) &&
            !File.Exists(source.UnsignedCopyPath))
            return new SettingsHistoryRestoreResult(
                SettingsHistoryRestoreStatus.NotAvailable,
                null);
        // The copies are opened with read sharing only and held until the method returns, so other
        // opens for writing fail meanwhile; the streams themselves are never read.
        await using var sourceReadback = source is not null &&
            File.Exists(source.UnsignedCopyPath)
            ? new FileStream(source.UnsignedCopyPath, FileMode.Open,
                FileAccess.Read, FileShare.Read, 65536, useAsync: true)
            : null;
        await using var draftReadback = source is not null &&
            File.Exists(source.WorkingCopyPath)
            ? new FileStream(source.WorkingCopyPath, FileMode.Open,
                FileAccess.Read, FileShare.Read, 65536, useAsync: true)
            : null;
        // No current value means the target cannot be resolved, so there is nothing to compare
        // against.
        var current = await ReadHistoryCurrentOwnedAsync(
            request.Target, preferences, token);
        if (current is null)
            return new SettingsHistoryRestoreResult(
                SettingsHistoryRestoreStatus.NotAvailable, null);
        // Optimistic check: value, revision and published flag must all match what the caller saw,
        // otherwise the live value is returned for the caller to reconcile.
        if (!HistoryValuesEqual(current.Value, request.ExpectedCurrent.Value) ||
            current.Revision != request.ExpectedCurrent.Revision ||
            current.IsPublished != request.ExpectedCurrent.IsPublished)
            return new SettingsHistoryRestoreResult(
                SettingsHistoryRestoreStatus.Conflict, current);
        if (source is not null)
        {
            // The source itself is excluded from the finalizing check but not from the
            // sync-conflict check.
            HashSet<Guid> family = HistoryFamily(data, source);
            // Restoring is refused while the document's family has a recorded sync conflict, or
            // another family member is finalizing.
            if (data.SyncConflicts.Any(conflict => family.Contains(conflict.DocumentId)) ||
                data.Documents.Any(document => document.Id != source.Id &&
                    family.Contains(document.Id) &&
                    document.Status == DocumentStatus.Finalizing))
                return new SettingsHistoryRestoreResult(
                    SettingsHistoryRestoreStatus.Conflict, current);
        }
        var value = request.DesiredValue;
        // Cancellation is honoured here, before the first write, and not between later steps.
        token.ThrowIfCancellationRequested();
        try
        {
            switch (request.Target.Kind)
            {
                case SettingsHistoryKind.CompanyLogo:
                    var logo = value.Logo;
                    // Invalid Base64 throws and ends in the generic Failed result; zero decoded
                    // bytes means clearing the logo, allowed only with an empty file name.
                    byte[] logoBytes = Convert.FromBase64String(logo.ImageBase64);
                    if (logoBytes.Length == 0)
                    {
                        if (logo.FileName.Length != 0)
                            return new SettingsHistoryRestoreResult(
                                SettingsHistoryRestoreStatus.Failed, current);
                        await ClearLogoAsync(token);
                    }
                    else
                    {
                        await SetLogoAsync(logo.FileName, logoBytes, token);
                    }
                    break;
                case SettingsHistoryKind.CompanyName:
                    if (value.Text != value.Text?.Trim())
                        return new SettingsHistoryRestoreResult(
                            SettingsHistoryRestoreStatus.Failed, current);
                    await SetCompanyNameAsync(value.Text!, token);
                    break;
                case SettingsHistoryKind.DepartmentName:
                    // Department names must be non-blank with no surrounding spaces, so " Sales"
                    // fails; the rename uses the current name as the old one, scoped to the
                    // department id.
                    if (string.IsNullOrWhiteSpace(value.Text) || value.Text != value.Text.Trim())
                        return new SettingsHistoryRestoreResult(
                            SettingsHistoryRestoreStatus.Failed, current);
                    await RenameSectorAsync(current.Value.Text!, value.Text,
                        token, request.Target.DepartmentId);
                    break;
                case SettingsHistoryKind.DepartmentVisibility:
                    await SetSectorVisibilityAsync(request.Target.DepartmentId,
                        value.Visible!.Value, token);
                    break;
                case SettingsHistoryKind.OutputLocation:
                    await SetSignedRootFolderAsync(value.Text, token);
                    break;
                // Field defaults are handled here only without a document; with a source they fall
                // through to the document setting path.
                case SettingsHistoryKind.FieldDefaults when source is null:
                    if (preferences is null)
                        return new SettingsHistoryRestoreResult(
                            SettingsHistoryRestoreStatus.NotAvailable, null);
                    // The write succeeds only if the stored defaults still equal the compared
                    // value; on a mismatch the fresh value is reread without cancellation so the
                    // conflict report is not lost.
                    if (!await preferences.CompareExchangeAsync(
                        request.Target.FieldKind,
                        current.Value.FieldDefaults, value.FieldDefaults, token))
                        return new SettingsHistoryRestoreResult(
                            SettingsHistoryRestoreStatus.Conflict,
                            await ReadHistoryCurrentOwnedAsync(request.Target,
                                preferences, CancellationToken.None));
                    break;
                default:
                    // A non-null result from the document path is returned directly and skips the
                    // verification below.
                    var applied = await ApplyHistoryDocumentSettingAsync(
                        request, source, data, token);
                    if (applied is not null)
                        return applied;
                    break;
            }
            // Reread without the token so a late cancellation cannot hide whether the write
            // landed; a mismatch with the desired value reports Failed.
            var after = await ReadHistoryCurrentOwnedAsync(
                request.Target, preferences, CancellationToken.None);
            if (after is null || !HistoryValuesEqual(after.Value, value))
                return new SettingsHistoryRestoreResult(
                    SettingsHistoryRestoreStatus.Failed, after);
            // When a new revision is required, the change still counts as incomplete if the target
            // is not published or its revision did not move.
            if (request.RequiresNewRevision && (!after.IsPublished ||
                after.Revision == current.Revision))
                return new SettingsHistoryRestoreResult(
                    SettingsHistoryRestoreStatus.RevisionRequired, after);
            return new SettingsHistoryRestoreResult(
                SettingsHistoryRestoreStatus.Applied, after);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Only cancellation of the caller's token propagates.
            throw;
        }
        catch (Exception)
        {
            // Every other exception, including cancellation from other tokens, becomes Failed with
            // no current value.
            return new SettingsHistoryRestoreResult(
                SettingsHistoryRestoreStatus.Failed, null);
        }
    }
}
