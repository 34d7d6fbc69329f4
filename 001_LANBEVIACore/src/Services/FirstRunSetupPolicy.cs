namespace LANBEVIA.Core.Services;

/// <summary>
/// Platform-neutral rules that keep first-run certificate setup from being skipped.
/// Existing configurations and sample documents are exceptions only while setup is incomplete.
/// </summary>
public static class FirstRunSetupPolicy
{
    /// <summary>
    /// A recorded requirement overrides the guess. With nothing recorded, setup is needed only when
    /// no documents exist yet. A completed setup never requires it.
    /// </summary>
    public static bool RequiresSetup(bool? recordedRequirement, bool setupComplete, bool hasExistingDocuments)
        => !setupComplete && (recordedRequirement ?? !hasExistingDocuments);

    /// <summary>
    /// Blocks signing only on Windows while setup is required and incomplete. The sample document
    /// stays signable, but an empty sample Id matches nothing.
    /// </summary>
    public static bool CanSign(
        bool isWindows,
        bool requiresSetup,
        bool setupComplete,
        Guid documentId,
        Guid sampleDocumentId)
        => !(isWindows && requiresSetup) ||
           setupComplete ||
           sampleDocumentId != Guid.Empty && documentId == sampleDocumentId;
}
