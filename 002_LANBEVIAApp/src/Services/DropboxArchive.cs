/*
 * Defines the records a Dropbox archive upload keeps: a remote file's id, revision, length and
 * content hash, and a progress row linking one week's submission ids to an uploaded file. The
 * progress row also carries optional fields for resuming an unfinished session upload.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using LANBEVIA.Core.Models;
namespace LANBEVIA.App.Services;

internal sealed record DropboxArchiveRemoteFile(string Id, string Revision, long Length, string ContentHash);

/// <summary>
/// Cycle defaults to an empty string, so callers can leave it out.
/// </summary>
internal sealed record DropboxArchiveProgress(string Destination, string Session, string Path, long Length, string Hash,
    string ContentHash, string RemoteId, string RemoteRevision, RecurringWeekKey Week, long Revision, Guid[] SubmissionIds,
    DateTimeOffset VerifiedAt, string Cycle = "")
{
    // Resume state of an unfinished session upload; ledger rows written after a verified upload leave them unset.
    public DropboxArchiveStage? Stage { get; init; }
    public string? UploadSession { get; init; }
    public ulong BytesUploaded { get; init; }
    public Guid LocalDocumentId { get; init; }
}

/// <summary>
/// The two stages of a session upload that Stage can record.
/// </summary>
internal enum DropboxArchiveStage { Uploading, Committing }
