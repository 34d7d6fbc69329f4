using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Services;

/// <summary>Write ownership of one workspace file, waited for at most a bounded time.</summary>
public static class WorkspaceWriteLease
{
    /// <summary>
    /// Takes the asset ownership of <paramref name="path"/> like
    /// <see cref="DocumentAssetTransaction.AcquireForPathAsync"/>; returns null when it is still
    /// held by another writer after <paramref name="timeout"/>. Cancellation of
    /// <paramref name="token"/> is thrown as usual.
    /// </summary>
    public static async Task<DocumentAssetTransaction.Ownership?> TryAcquireAsync(
        string path, TimeSpan timeout, CancellationToken token = default)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(timeout);
        try
        {
            return await DocumentAssetTransaction.AcquireForPathAsync(path, deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested && deadline.IsCancellationRequested)
        {
            return null;
        }
    }
}
