/*
 * Declares a private record holding a payload's hash, size in bytes and optional last-write time.
 */
using System;

namespace LANBEVIA.Core.Services;

public sealed partial class DocumentWorkflowService
{
    /// <summary>
    /// As a record, two snapshots are equal only when all three values match.
    /// </summary>
    private sealed record PayloadSnapshot(string Hash, long SizeBytes, DateTimeOffset? LastWriteTimeUtc);
}
