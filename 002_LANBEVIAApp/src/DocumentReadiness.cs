/*
 * Computes and caches readiness results for documents within one snapshot of a data set. Get
 * either calls an injected analyzer or falls back to DocumentReadinessAnalyzer.Analyze with
 * per-document pending and failed sync counts. Those counts come from a queue index that is built
 * on the first fallback call and reused afterwards. Results are cached per document Id but reused
 * only for the same document instance.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App;

public sealed record DocumentReadinessResult(
    int Score,
    bool ReadyForTablet,
    int RequiredFieldCount,
    int CompletedRequiredFieldCount,
    int PendingSyncItems,
    int FailedSyncItems,
    string ProgressText,
    string Summary,
    IReadOnlyList<string> BlockingIssues,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<DocumentReadinessCheck> Checklist);

public sealed record DocumentReadinessCheck(string Title, bool Passed, string Detail);

internal sealed class DocumentReadinessSnapshot
{
    private readonly LANBEVIADataSet _data;
    private readonly DocumentReadinessOptions _options;
    private readonly Func<LANBEVIADocument, LANBEVIADataSet, DocumentReadinessOptions, DocumentReadinessResult>? _analyze;
    /// <summary>
    /// Keyed by Id but also stores the document instance, so a replaced document object with the
    /// same Id is analyzed again rather than served an old result.
    /// </summary>
    private readonly Dictionary<Guid, (LANBEVIADocument Document, DocumentReadinessResult Result)> _results = [];
    private Dictionary<Guid, (int Pending, int Failed)>? _queueCounts;

    public DocumentReadinessSnapshot(
        LANBEVIADataSet data, DocumentReadinessOptions options,
        Func<LANBEVIADocument, LANBEVIADataSet, DocumentReadinessOptions, DocumentReadinessResult>? analyze = null)
    { _data = data; _options = options; _analyze = analyze; }

    public DocumentReadinessResult Get(LANBEVIADocument document)
    {
        if (_results.TryGetValue(document.Id, out var cached) && ReferenceEquals(cached.Document, document)) return cached.Result;
        DocumentReadinessResult result;
        if (_analyze is not null) result = _analyze(document, _data, _options);
        else
        {
            // The index is built once, so later changes to the sync queue are not seen by this
            // snapshot.
            _queueCounts ??= IndexQueue(_data.SyncQueue);
            // A document with no unsynced items is absent from the index and leaves counts at (0,
            // 0).
            _queueCounts.TryGetValue(document.Id, out var counts);
            result = DocumentReadinessAnalyzer.Analyze(document, _options, counts.Pending, counts.Failed);
        }
        _results[document.Id] = (document, result);
        return result;
    }

    private static Dictionary<Guid, (int Pending, int Failed)> IndexQueue(IReadOnlyList<SyncQueueItem> queue)
    {
        var counts = new Dictionary<Guid, (int, int)>();
        foreach (var item in queue)
        {
            if (item.State == SyncState.Synced) continue;
            counts.TryGetValue(item.DocumentId, out var current);
            // Pending counts every unsynced item, failed ones included. For a document with one
            // failed item, one other unsynced item and one synced item, the entry is (2, 1).
            counts[item.DocumentId] = (current.Item1 + 1, current.Item2 + (item.State == SyncState.Failed ? 1 : 0));
        }
        return counts;
    }
}
