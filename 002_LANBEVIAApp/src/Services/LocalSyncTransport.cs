/*
 * Implements ISyncTransport by appending one JSON line per push to a per-UTC-day log file, without
 * sending anything elsewhere.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Sync;
using System.Text.Json;

namespace LANBEVIA.App.Services;

/// <summary>
/// Test/offline fallback implementation.
/// </summary>
public sealed class LocalSyncTransport : ISyncTransport
{
    private readonly string _syncLogFolder;

    public LocalSyncTransport(string syncLogFolder)
        => _syncLogFolder = syncLogFolder;

    public async Task PushAsync(LANBEVIADocument document, SyncQueueItem item, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_syncLogFolder);
        // The file is named yyyyMMdd.jsonl from the UTC date, so pushes on the same UTC day share
        // one file.
        string path = Path.Combine(_syncLogFolder, $"{DateTimeOffset.UtcNow:yyyyMMdd}.jsonl");
        // Records identifying fields and the payload path, not the payload contents.
        string line = JsonSerializer.Serialize(new
        {
            PushedAt = DateTimeOffset.UtcNow, item.Id, item.Operation,
            item.PayloadPath, DocumentId = document.Id, document.OriginalFileName, document.Sector, document.Status
        });
        // AppendAllTextAsync creates the file if it does not exist.
        await File.AppendAllTextAsync(path, line + Environment.NewLine, cancellationToken);
    }
}
