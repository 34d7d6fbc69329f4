/*
 * Immutable records for LAN uploads: a binding of document and queue item to payload hash, size
 * and template revision, plus asset and envelope shapes.
 */
using LANBEVIA.Core.Models;
namespace LANBEVIA.App.Services;

public sealed record LanUploadBinding(Guid DocumentId, Guid QueueItemId, string PayloadHash, long PayloadSizeBytes, string TemplateRevision);
public sealed record LanUploadAsset(LanUploadAssetRole Role, string FileName, string Hash, long SizeBytes);
public sealed record LanUploadEnvelope(LANBEVIADocument Document, SyncQueueItem QueueItem);
