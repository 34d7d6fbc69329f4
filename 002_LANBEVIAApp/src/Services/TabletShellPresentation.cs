/*
 * Immutable records carrying sync queue summary counts, pending bytes, optional next retry time
 * and item rows for display.
 */
using LANBEVIA.Core.Models;
using System;
using System.Collections.Generic;
namespace LANBEVIA.App.Services;
public sealed record SyncQueuePresentationSnapshot(string Title,int PendingCount,int FailedCount,int SyncedCount,long PendingBytes,DateTimeOffset? NextRetryAt,IReadOnlyList<SyncQueueDisplayItem>Items);
/// <summary>
/// Holds one queue item's state, attempts, last error and prepared status text.
/// </summary>
public sealed record SyncQueueDisplayItem(Guid QueueItemId,Guid DocumentId,string Operation,SyncState State,int Attempts,string LastError,long PayloadSizeBytes,DateTimeOffset UpdatedAt,string StatusText);
