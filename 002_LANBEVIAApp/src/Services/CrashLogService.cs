/*
 * Appends crash records to an audit log under the workspace root and turns exception chains into
 * one text block. RecordAsync lets one writer at a time through a single-slot semaphore, then
 * passes the write as a delegate to WorkspaceBackupArchive.RunWhenRestoreResolvedAsync. Each
 * record is a timestamped description from DescribeFailure followed by up to eight stack frames.
 */
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace LANBEVIA.App.Services;

/// <summary>
/// Local, append-only failure diagnostics. Errors in this service are surfaced to the
/// caller; unlike logging, crash logging is part of audit integrity.
/// </summary>
public sealed class CrashLogService
{
    private readonly LANBEVIAPathPolicy _paths;
    private readonly SemaphoreSlim _writeGate = new(1, 1);

    public CrashLogService(LANBEVIAPathPolicy paths)
    {
        _paths = paths;
    }

    public string CrashLogPath => System.IO.Path.Combine(_paths.RootFolder, "audit", "crash-errors.log");

    public async Task RecordAsync(Exception exception, CancellationToken cancellationToken = default)
    {
        // The wait happens before the try block, so a cancelled wait never reaches Release and
        // cannot over-release the gate.
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await WorkspaceBackupArchive.RunWhenRestoreResolvedAsync(
                _paths,
                async () =>
                {
                    // The folder is created on every record, so a missing audit folder does not
                    // fail the append.
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(CrashLogPath)!);
                    var builder = new StringBuilder()
                        .AppendLine($"{DateTimeOffset.Now:O} {DescribeFailure(exception)}");
                    // Frames are read without file information, and only the declaring type and
                    // method name are written.
                    foreach (var frame in new StackTrace(exception, false).GetFrames().Take(8))
                    {
                        var method = frame.GetMethod();
                        if (method is not null)
                            builder.AppendLine($"  at {method.DeclaringType?.FullName}.{method.Name}");
                    }
                    await System.IO.File.AppendAllTextAsync(CrashLogPath, builder.ToString(), cancellationToken).ConfigureAwait(false);
                },
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>
    /// Walks the exception tree breadth-first. An AggregateException queues up to 16 of its inner
    /// exceptions, and any other exception queues its InnerException. The reference-equality set
    /// skips an exception seen twice, and the loop stops after 16 distinct ones. Either cap, or
    /// causes still in the queue, adds the closing omission note. Each cause gets one line with its
    /// type name and HResult as eight hex digits, plus HTTP or socket error codes when present.
    /// </summary>
    internal static string DescribeFailure(Exception exception)
    {
        var description = new StringBuilder();
        var pending = new Queue<Exception>();
        var visited = new HashSet<Exception>(ReferenceEqualityComparer.Instance);
        var omitted = false;
        pending.Enqueue(exception);
        while (pending.Count > 0 && visited.Count < 16)
        {
            var current = pending.Dequeue();
            if (!visited.Add(current))
                continue;
            if (description.Length > 0)
                description.AppendLine();
            description.Append($"{current.GetType().FullName} (0x{current.HResult:X8})");
            if (current is HttpRequestException httpRequest)
            {
                description.Append($" HTTP: {httpRequest.HttpRequestError}");
                if (httpRequest.StatusCode is { } statusCode)
                    description.Append($" Status: {(int)statusCode}");
            }
            if (current is SocketException socket)
                description.Append($" Socket: {socket.SocketErrorCode} Native: {socket.NativeErrorCode}");
            if (current is AggregateException aggregate)
            {
                foreach (var child in aggregate.InnerExceptions.Take(16))
                    pending.Enqueue(child);
                omitted |= aggregate.InnerExceptions.Count > 16;
            }
            else if (current.InnerException is { } inner)
            {
                pending.Enqueue(inner);
            }
        }
        if (omitted || pending.Count > 0)
            description.AppendLine().Append("Additional causes omitted.");
        return description.ToString();
    }
}
