using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LANBEVIA.App.Services;

/// <summary>
/// When HasMore is true, Cursor is needed to fetch the next page of entries.
/// </summary>
internal sealed record DropboxListFolderResponse(
    [property: JsonPropertyName("entries")] IReadOnlyList<DropboxListEntry> Entries,
    [property: JsonPropertyName("cursor")] string? Cursor = null,
    [property: JsonPropertyName("has_more")] bool HasMore = false);

/// <summary>
/// Tag tells files from folders; it comes from the ".tag" key, whose leading dot needs the explicit
/// name.
/// </summary>
internal sealed record DropboxListEntry(
    [property: JsonPropertyName(".tag")] string Tag,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("path_display")] string PathDisplay);
