/*
 * Tracks running asynchronous operations that share one cancellation token. Callers start work
 * through Run, signal cancellation once with Cancel, and then await DrainAsync until every
 * recorded task has finished.
 */
using System.Collections.Concurrent;

namespace LANBEVIA.App.Services;

internal sealed class RoadmapOperationScope
{
    private readonly CancellationTokenSource _lifetime = new();
    private readonly HashSet<Task> _tasks = [];
    private readonly object _gate = new();

    public CancellationToken Token => _lifetime.Token;
    public bool IsCancelled => _lifetime.IsCancellationRequested;

    /// <summary>
    /// After cancellation the operation is never invoked. Otherwise its task is recorded, and a
    /// continuation removes it once it completes in any state.
    /// </summary>
    public Task Run(Func<Task> operation)
    {
        lock (_gate)
        {
            if (IsCancelled)
                return Task.FromCanceled(Token);
            var task = operation();
            _tasks.Add(task);
            _ = task.ContinueWith(completed =>
            {
                lock (_gate) _tasks.Remove(completed);
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return task;
        }
    }

    public void Cancel() => _lifetime.Cancel();

    /// <summary>
    /// Repeats until a snapshot of the set is empty, so tasks started while awaiting are waited on
    /// too.
    /// </summary>
    public async Task DrainAsync()
    {
        while (true)
        {
            Task[] tasks;
            lock (_gate)
                tasks = [.. _tasks];
            if (tasks.Length == 0)
                return;
            try
            {
                await Task.WhenAll(tasks);
            }
            catch (Exception)
            {
                // Cancelled and faulted operations remove themselves immediately.
            }
        }
    }
}
