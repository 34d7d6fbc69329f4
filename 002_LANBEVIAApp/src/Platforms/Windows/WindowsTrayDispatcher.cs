/*
 * Runs an action on the WinUI dispatcher's thread, inline when already on it, and reports success
 * or the action's exception through a Task instead of throwing.
 */
using Microsoft.UI.Dispatching;

namespace LANBEVIA.App.Platforms.Windows;

public sealed class WindowsTrayDispatcher
{
    private readonly DispatcherQueue _queue;

    public WindowsTrayDispatcher(DispatcherQueue queue) => _queue = queue;

    public Task InvokeAsync(Action callback)
    {
        if (_queue.HasThreadAccess)
        {
            try
            {
                callback();
                return Task.CompletedTask;
            }
            catch (Exception exception)
            {
                return Task.FromException(exception);
            }
        }
        // Continuations run asynchronously, so awaiting code doesn't resume inside the dispatcher
        // callback. A refused enqueue faults the task at once.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_queue.TryEnqueue(() =>
        {
            try { callback(); completion.TrySetResult(); }
            catch (Exception exception) { completion.TrySetException(exception); }
        }))
            completion.TrySetException(new InvalidOperationException("The WinUI dispatcher is shutting down."));
        return completion.Task;
    }
}
