// Stand-in for the MAUI platform host (WinUI on the PC, Android on tablets): its UI thread.
// One thread with a work queue plays the platform's main thread; it is MAUI's dispatcher for every
// thread and the synchronization context of the UI thread, so continuations of UI code run on it.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace LANBEVIA.Host;

public sealed class HostDispatcher : IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;
    private long _lastWork = Environment.TickCount64;
    private int _busy;

    public Action<Exception>? Unhandled { get; set; }

    public HostDispatcher()
    {
        _thread = new Thread(Loop) { IsBackground = true, Name = "UI (host stand-in)" };
        _thread.Start();
    }

    private void Loop()
    {
        SynchronizationContext.SetSynchronizationContext(new UiContext(this));
        foreach (var work in _queue.GetConsumingEnumerable())
        {
            Interlocked.Increment(ref _busy);
            try { work(); }
            catch (Exception error) { Unhandled?.Invoke(error); }
            finally { Interlocked.Exchange(ref _lastWork, Environment.TickCount64); Interlocked.Decrement(ref _busy); }
        }
    }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public bool Dispatch(Action action)
    {
        Interlocked.Exchange(ref _lastWork, Environment.TickCount64);
        _queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new UiTimer(this);

    public IDispatcher? GetForCurrentThread() => this;

    /// <summary>Runs the function on the UI thread and waits for its result.</summary>
    public T Invoke<T>(Func<T> function)
    {
        if (!IsDispatchRequired) return function();
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatch(() => { try { result.SetResult(function()); } catch (Exception error) { result.SetException(error); } });
        return result.Task.GetAwaiter().GetResult();
    }

    public void Invoke(Action action) => Invoke(() => { action(); return 0; });

    /// <summary>Waits until the UI thread has had no work for <paramref name="quiet"/>, at most <paramref name="max"/>.</summary>
    public void WaitIdle(TimeSpan quiet, TimeSpan max)
    {
        var end = Environment.TickCount64 + (long)max.TotalMilliseconds;
        while (Environment.TickCount64 < end)
        {
            if (_queue.Count == 0 && Volatile.Read(ref _busy) == 0
                && Environment.TickCount64 - Interlocked.Read(ref _lastWork) >= quiet.TotalMilliseconds)
                return;
            Thread.Sleep(20);
        }
    }

    private sealed class UiContext(HostDispatcher ui) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state) => ui.Dispatch(() => callback(state));
        public override void Send(SendOrPostCallback callback, object? state) => ui.Invoke(() => callback(state));
        public override SynchronizationContext CreateCopy() => this;
    }

    private sealed class UiTimer(HostDispatcher ui) : IDispatcherTimer
    {
        private Timer? _timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer is not null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            var period = Interval <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : Interval;
            _timer = new Timer(_ => ui.Dispatch(() =>
            {
                if (!IsRunning) return;
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, period, IsRepeating ? period : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
