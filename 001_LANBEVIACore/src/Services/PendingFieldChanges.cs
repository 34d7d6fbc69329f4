using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Services;

/// <summary>Single-owner field staging for a visible editing aggregate.</summary>
public sealed class PendingFieldChanges
{
    /// <summary>
    /// Each entry keeps the revision it was staged at, so a save can tell whether an area changed
    /// again while it was awaiting persistence.
    /// </summary>
    private readonly Dictionary<Guid, (long Revision, SignatureArea Value)> _changes = new();
    private long _revision;

    public int Count => _changes.Count;
    public IReadOnlyList<SignatureArea> Areas => [.. _changes.Values.Select(change => change.Value)];

    public void Stage(IEnumerable<SignatureArea> areas)
    {
        // All areas are validated before any is stored, so one invalid area leaves the whole batch
        // unstaged.
        SignatureArea[] staged = [.. areas];
        foreach (var area in staged) area.Validate();
        foreach (var area in staged) _changes[area.Id] = (++_revision, area);
    }

    /// <summary>Captures the exact revisions covered by this save snapshot before awaiting persistence.</summary>
    public Dictionary<Guid, (long Revision, SignatureArea Value)> Capture() => new(_changes);

    /// <summary>Removes only entries still equal to the saved snapshot, preserving newer edits for the next save.</summary>
    public void Acknowledge(IReadOnlyDictionary<Guid, (long Revision, SignatureArea Value)> saved)
    {
        // An entry restaged after the snapshot has a higher revision and is kept for the next
        // save.
        foreach (var (id, change) in saved)
            if (_changes.TryGetValue(id, out var current) && current.Revision == change.Revision)
                _changes.Remove(id);
    }

    /// <summary>
    /// Staged areas replace saved areas with the same id, and staged areas the document lacks are
    /// added at the end.
    /// </summary>
    public LANBEVIADocument Merge(LANBEVIADocument document) => document with {
        Areas = document.Areas.Select(area => _changes.TryGetValue(area.Id, out var change) ? change.Value : area)
            .Concat(Areas.Where(area => !document.Areas.Any(existing => existing.Id == area.Id))).ToArray()
    };
}
