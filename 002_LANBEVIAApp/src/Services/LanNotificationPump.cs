/*
 * Runs a background loop that polls for change notices and applies each supported change. After a
 * supported change is seen, the loop retries apply until it reports success, before polling again.
 * Failures other than cancellation are swallowed, and the loop continues after a randomized pause.
 */
namespace LANBEVIA.App.Services;

public sealed class LanNotificationPump
{
    readonly Func<TimeSpan, CancellationToken, Task<LanChangeNotice>> _poll;
    readonly Func<CancellationToken, Task<bool>> _apply;
    readonly Func<bool> _canPoll;
    public LanNotificationPump(Func<TimeSpan, CancellationToken, Task<LanChangeNotice>> poll,
        Func<CancellationToken, Task<bool>> apply, Func<bool> canPoll)
    {
        _poll = poll;
        _apply = apply;
        _canPoll = canPoll;
    }
    public async Task RunAsync(CancellationToken token)
    {
        var pending = false;
        while (!token.IsCancellationRequested)
        {
            try
            {
                // While polling is not allowed, the loop only waits one second at a time and does
                // no polling or applying.
                if (!_canPoll()) { await Task.Delay(TimeSpan.FromSeconds(1), token).ConfigureAwait(false); continue; }
                if (pending)
                {
                    // apply returning false keeps the change pending, so it is retried after 250
                    // ms with no new poll in between.
                    pending = !await _apply(token).ConfigureAwait(false);
                    if (pending) await Task.Delay(TimeSpan.FromMilliseconds(250), token).ConfigureAwait(false);
                    continue;
                }
                var notice = await _poll(TimeSpan.FromSeconds(20), token).ConfigureAwait(false);
                pending = notice.Changed && notice.Supported;
                // An unsupported notice never sets pending and adds a four-second pause before the
                // next poll.
                if (!notice.Supported) await Task.Delay(TimeSpan.FromSeconds(4), token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception exception) {
                _ = exception;
                // The random pause lasts 750 to 1250 ms, since the upper bound of Next is
                // exclusive; cancellation during it ends the loop.
                try { await Task.Delay(TimeSpan.FromMilliseconds(Random.Shared.Next(750, 1251)), token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            }
        }
    }
}
