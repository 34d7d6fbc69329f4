/*
 * Maps the JSON reply of the Dropbox OAuth token endpoint onto a single record.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LANBEVIA.App.Services;

/// <summary>
/// ExpiresIn counts seconds, so a value of 14400 means the access token lapses four hours after it
/// was issued.
/// </summary>
internal sealed record DropboxTokenResponse([property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("refresh_token")] string RefreshToken,
    [property: JsonPropertyName("expires_in")] int ExpiresIn,
    [property: JsonPropertyName("token_type")] string TokenType,
    [property: JsonPropertyName("uid")] string Uid,
    [property: JsonPropertyName("account_id")] string AccountId);
