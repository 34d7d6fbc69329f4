/*
 * Lets a later launch ask an already running instance to show its editor, over a named pipe
 * limited to the current user. The running side calls StartAsync, which starts one background
 * loop. The loop serves one connection at a time, checks for the fixed request bytes, awaits the
 * openEditor delegate and replies with the byte 1. The launching side calls the static
 * TryRequestOpenAsync, which turns timeouts and pipe errors into false. Both sides derive the same
 * pipe name from a 64-digit hex key. DisposeAsync cancels the shared lifetime token and waits for
 * the loop to end.
 */
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;

namespace LANBEVIA.App.Services;

public sealed class WindowsTrayReceiverActivationPipe : IAsyncDisposable
{
#pragma warning disable IDE0044
    private Func<CancellationToken, Task> openEditor;
#pragma warning restore IDE0044
    private readonly string _name;
    private readonly CancellationTokenSource _lifetime;
    private readonly TaskCompletionSource _ready;
    private Task? _server;
    private Task? _stopping;
    private readonly object _gate;

    public WindowsTrayReceiverActivationPipe(string profileKey, Func<CancellationToken, Task> openEditor)
    {
        this.openEditor = openEditor;
        _name = PipeName(profileKey);
        _lifetime = new CancellationTokenSource();
        _ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _gate = new object();
    }

    /// <summary>
    /// Sent by the client and compared by the server. Each access builds a new five-byte array, so
    /// both sides always see the same bytes.
    /// </summary>
    private static ReadOnlyMemory<byte> OpenRequest => "OPEN\n"u8.ToArray();

    public Task StartAsync()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_stopping is not null, this);
            // Only the first call starts the loop, and later calls return the same readiness task.
            // The check above makes any call after DisposeAsync has begun throw.
            _server ??= RunAsync();
        }

        return _ready.Task;
    }

    private async Task RunAsync()
    {
        try
        {
            while (!_lifetime.IsCancellationRequested)
            {
                var pipe = new NamedPipeServerStream(
                    _name, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                try
                {
                    // Readiness is set once the first server instance exists, so a client can
                    // connect by the time StartAsync's task completes. Later iterations repeat
                    // this call, but it has no further effect.
                    _ready.TrySetResult();
                    await pipe.WaitForConnectionAsync(_lifetime.Token).ConfigureAwait(false);
                    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                    // The three-second deadline bounds the request read and the reply writes for
                    // one client. The openEditor call gets only the lifetime token.
                    deadline.CancelAfter(TimeSpan.FromSeconds(3));
                    try
                    {
                        var request = new byte[OpenRequest.Length];
                        await pipe.ReadExactlyAsync(request, deadline.Token).ConfigureAwait(false);
                        // A wrong request ends this connection without a reply: the finally
                        // disposes the pipe and the loop opens a new one. The client's
                        // ReadExactlyAsync then hits end of stream, an IOException, and returns
                        // false.
                        if (!request.AsSpan().SequenceEqual(OpenRequest.Span)) continue;
                        await openEditor(_lifetime.Token).ConfigureAwait(false);
                        await pipe.WriteAsync(new byte[] { 1 }, deadline.Token).ConfigureAwait(false);
                        await pipe.FlushAsync(deadline.Token).ConfigureAwait(false);
                    }
                    catch (Exception exception) when (exception is IOException or OperationCanceledException)
                    {
                        // A timed-out or broken client ends only its own connection, and the loop
                        // exits here only once DisposeAsync has cancelled the lifetime. Other
                        // exceptions, including ones from openEditor, leave the loop and reach the
                        // outer handlers.
                        if (_lifetime.IsCancellationRequested) break;
                    }
                }
                finally
                {
                    await pipe.DisposeAsync();
                }
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // A failure before readiness, such as creating the pipe, reaches StartAsync's caller
            // through the readiness task. After readiness this call has no effect, and the rethrow
            // only faults the loop task that StopAsync awaits.
            _ready.TrySetException(exception);
            throw;
        }
    }

    public static async Task<bool> TryRequestOpenAsync(
        string profileKey, TimeSpan timeout, CancellationToken token = default)
    {
        // Accepts timeouts above zero and up to ten seconds. For example, with a 2-second timeout
        // and no server, ConnectAsync waits until the deadline cancels it, and the method returns
        // false.
        if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromSeconds(10))
            throw new ArgumentOutOfRangeException(nameof(timeout));
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(timeout);
        try
        {
            await using var client = new NamedPipeClientStream(
                ".", PipeName(profileKey), PipeDirection.InOut,
                PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            await client.ConnectAsync(deadline.Token).ConfigureAwait(false);
            await client.WriteAsync(OpenRequest, deadline.Token).ConfigureAwait(false);
            await client.FlushAsync(deadline.Token).ConfigureAwait(false);
            var response = new byte[1];
            await client.ReadExactlyAsync(response, deadline.Token).ConfigureAwait(false);
            return response[0] == 1;
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static string PipeName(string key)
    {
        // The key must be exactly 64 hex digits, the length of the SHA-256 hex from
        // WindowsTrayReceiverProfileIdentity.Create. Uppercasing gives lowercase and uppercase
        // spellings of one key the same pipe name.
        if (key is null || key.Length != 64 || !key.All(Uri.IsHexDigit))
            throw new ArgumentException("A profile identity is required.", nameof(key));
        return "DocGarriLin-editor-" + key.ToUpperInvariant();
    }

    public ValueTask DisposeAsync()
    {
        // Every call after the first returns the same stop task.
        lock (_gate) return new ValueTask(_stopping ??= StopAsync());
    }

    private async Task StopAsync()
    {
        // Cancelling first ends WaitForConnectionAsync. The token source is disposed only after
        // the loop, which still reads its token, has finished.
        await _lifetime.CancelAsync().ConfigureAwait(false);
        Task? server;
        lock (_gate) server = _server;
        if (server is not null) await server.ConfigureAwait(false);
        _lifetime.Dispose();
    }
}
