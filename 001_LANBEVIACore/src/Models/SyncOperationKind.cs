namespace LANBEVIA.Core.Models;

/// <summary>
/// What a sync queue item carries: ordinary document work, or a housekeeping pass that does not
/// count as pending local work.
/// </summary>
public enum SyncOperationKind { Document, ReconcileArtifacts, RetryQueue }
