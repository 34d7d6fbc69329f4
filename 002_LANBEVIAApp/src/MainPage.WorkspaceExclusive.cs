/*
 * Runs one workspace operation while holding the sync gate and, nested inside it, the upload,
 * cloud, LAN pull, LAN receive and draft-store exclusivity scopes, in that order. After the
 * operation, any pending restore publication is recovered within the same locks. If recovery
 * fails, the page is disabled, auto cloud sync stops, both sync services are quarantined and LAN
 * sync is disposed. The operation's failure is then rethrown, combined with any recovery failure.
 */
using System.Runtime.ExceptionServices;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    private async Task RunWorkspaceExclusiveAsync(Func<CancellationToken, Task> requestedOperation, CancellationToken cancellationToken = default)
    {
        // Wrapping the caller's work lets recovery run before the nested scopes are released.
        Func<CancellationToken, Task> operation = async token =>
        {
            Exception? failure = null;
            try
            {
                await requestedOperation(token);
            }
            catch (Exception ex)
            {
                failure = ex;
            }

            try
            {
                // A failed operation forces a recovery attempt even when no publication is flagged
                // as pending.
                if (failure is not null || _backup.HasPendingRestorePublication)
                    await _backup.RecoverPendingRestoreAsync(CancellationToken.None);

                // The flag is checked again because recovery may return without clearing it.
                if (_backup.HasPendingRestorePublication)
                    throw new IOException("Restore publication remains unresolved.");
            }
            catch (Exception recoveryException)
            {
                Exception recoveryFailure = recoveryException;
                _workspaceRecoveryCompleted = false;
                IsEnabled = false;
                StopAutoCloudSyncLoop();
                _cloudSync.QuarantineWorkspace();
                _lanSync.QuarantineWorkspace();
                try
                {
                    await _lanSync.DisposeAsync();
                }
                catch (Exception disposeException)
                {
                    // A dispose error is added to the recovery error rather than replacing it.
                    recoveryFailure = new AggregateException(recoveryFailure, disposeException);
                }

                if (failure is not null)
                {
                    failure = new AggregateException(
                        "Restore recovery is unresolved. Restart DocGarriLin to retry recovery. The workspace remains locked.",
                        failure,
                        recoveryFailure);
                }
                else
                {
                    failure = new InvalidOperationException(
                        "Restore recovery is unresolved. Restart DocGarriLin to retry recovery. The workspace remains locked.",
                        recoveryFailure);
                }
            }

            if (failure is not null)
                ExceptionDispatchInfo.Capture(failure).Throw();
        };

        // If this wait is cancelled, it throws before the try, so nothing is released.
        await _syncGate.WaitAsync(cancellationToken);
        try
        {
            await _sync.RunExclusiveAsync(
                uploadToken => _cloudSync.RunExclusiveAsync(
                    cloudToken => _lanSync.RunExclusivePullAsync(
                        pullToken => _lanSync.RunExclusiveReceiveAsync(
                            receiveToken => _draftStore.RunExclusiveAsync(operation, receiveToken),
                            pullToken),
                        cloudToken),
                    uploadToken),
                cancellationToken);
        }
        finally
        {
            _syncGate.Release();
        }
    }
}
