/*
 * Records that System.Text.Json fills from Google OAuth token replies and from Drive file-list
 * replies.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LANBEVIA.App.Services;

/// <summary>
/// RefreshToken is nullable because Google omits refresh_token from some token replies, for example
/// when an existing refresh token is exchanged.
/// </summary>
internal sealed record GoogleTokenResponse([property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("refresh_token")] string? RefreshToken,
    [property: JsonPropertyName("expires_in")] int ExpiresIn,
    [property: JsonPropertyName("token_type")] string TokenType,
    [property: JsonPropertyName("scope")] string Scope);

/// <summary>
/// Only the files array is mapped; any other keys in the reply are skipped during deserialization.
/// </summary>
internal sealed record GoogleDriveFileList([property: JsonPropertyName("files")] IReadOnlyList<GoogleDriveFile> Files);

/// <summary>
/// Only id and name are read from each Drive file object.
/// </summary>
internal sealed record GoogleDriveFile([property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name);
