/*
 * Records that System.Text.Json maps to and from Dropbox API v2 JSON, with JsonPropertyName giving
 * the wire keys. The upload-session argument records nest a shared cursor and commit info, and the
 * optional flags default to false when omitted.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LANBEVIA.App.Services;

/// <summary>
/// When a JSON reply lacks cursor or has_more, the constructor defaults apply: Cursor is null and
/// HasMore is false, so the listing is treated as complete.
/// </summary>
internal sealed record DropboxListFolderResponse(
    [property: JsonPropertyName("entries")] IReadOnlyList<DropboxListEntry> Entries,
    [property: JsonPropertyName("cursor")] string? Cursor = null,
    [property: JsonPropertyName("has_more")] bool HasMore = false);

/// <summary>
/// Tag is read from the ".tag" key, the field Dropbox uses to say which kind of entry this is, such
/// as "file" or "folder".
/// </summary>
internal sealed record DropboxListEntry(
    [property: JsonPropertyName(".tag")] string Tag,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("path_display")] string PathDisplay);

/// <summary>Body of 2/files/copy_v2.</summary>
internal sealed record DropboxCopyArchiveRequest(
    [property: JsonPropertyName("from_path")] string FromPath,
    [property: JsonPropertyName("to_path")] string ToPath,
    [property: JsonPropertyName("autorename")] bool Autorename = false,
    [property: JsonPropertyName("allow_ownership_transfer")] bool AllowOwnershipTransfer = false);

/// <summary>Dropbox-API-Arg of 2/files/upload_session/start.</summary>
internal sealed record DropboxUploadSessionStartArgument([property: JsonPropertyName("close")] bool Close);

/// <summary>
/// Offset is the number of bytes the session has received so far; after two 4 MiB appends it is
/// 8388608, and the same cursor shape travels in both the append and finish arguments.
/// </summary>
internal sealed record DropboxUploadSessionCursor(
    [property: JsonPropertyName("session_id")] string SessionId,
    [property: JsonPropertyName("offset")] long Offset);

/// <summary>Dropbox-API-Arg of 2/files/upload_session/append_v2.</summary>
internal sealed record DropboxUploadSessionAppendArgument(
    [property: JsonPropertyName("cursor")] DropboxUploadSessionCursor Cursor,
    [property: JsonPropertyName("close")] bool Close);

/// <summary>
/// Mode is sent as a raw string, so nothing here checks that it names a valid write mode.
/// </summary>
internal sealed record DropboxUploadCommitInfo(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("autorename")] bool Autorename,
    [property: JsonPropertyName("mute")] bool Mute);

/// <summary>Dropbox-API-Arg of 2/files/upload_session/finish.</summary>
internal sealed record DropboxUploadSessionFinishArgument(
    [property: JsonPropertyName("cursor")] DropboxUploadSessionCursor Cursor,
    [property: JsonPropertyName("commit")] DropboxUploadCommitInfo Commit);

/// <summary>Body of 2/files/create_folder_v2.</summary>
internal sealed record DropboxSignedArchiveRequest(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("autorename")] bool Autorename = false);

/// <summary>Body of 2/files/get_metadata: the path and include_media_info.</summary>
internal sealed record PathRequestBody<T1, T2>(
    [property: JsonPropertyName("path")] T1 Path,
    [property: JsonPropertyName("include_media_info")] T2 IncludeMediaInfo);
