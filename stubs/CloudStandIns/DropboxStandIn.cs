// Stands in for Dropbox: the API host (api.dropboxapi.com) and the content host
// (content.dropboxapi.com) on one local base URL, serving only the calls the app makes —
// oauth2/token, 2/files/get_metadata, create_folder_v2, upload_session/start, append_v2, finish,
// copy_v2 and 2/files/upload. Files and folders are real entries under Folder (the Dropbox root).
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LANBEVIA.CloudStandIns;

public sealed class DropboxStandIn : StandInServer
{
    private readonly HashSet<string> _accessTokens = [];
    private readonly Dictionary<string, string> _refreshTokens = [];
    private readonly HashSet<string> _codes = [];
    private readonly string _sessions;

    /// <param name="folder">The Dropbox root on disk.</param>
    /// <param name="accessToken">A token accepted from the start, as one generated in the Dropbox app console.</param>
    public DropboxStandIn(string folder, string accessToken) : base(folder)
    {
        _accessTokens.Add(accessToken);
        _sessions = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dropbox-standin-sessions", Guid.NewGuid().ToString("N"))).FullName;
    }

    /// <summary>What the Dropbox authorize page hands the user: a one-time code for oauth2/token.</summary>
    public string IssueAuthorizationCode()
    {
        var code = "code-" + Guid.NewGuid().ToString("N");
        lock (_codes) _codes.Add(code);
        return code;
    }

    /// <summary>The file on disk for a Dropbox path (matched without case), or null.</summary>
    public string? LocalPath(string dropboxPath) => Resolve(dropboxPath);

    protected override async Task HandleAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        var route = request.Url!.AbsolutePath.TrimStart('/');
        if (route == "oauth2/token")
        {
            await TokenAsync(request, response);
            return;
        }
        var bearer = request.Headers["Authorization"] ?? "";
        bool authorized;
        lock (_accessTokens) authorized = bearer.StartsWith("Bearer ", StringComparison.Ordinal) && _accessTokens.Contains(bearer[7..].Trim());
        if (!authorized)
        {
            await WriteJsonAsync(response, 401, new Dictionary<string, object> { ["error_summary"] = "invalid_access_token/", ["error"] = new Dictionary<string, string> { [".tag"] = "invalid_access_token" } });
            return;
        }
        var body = await ReadBodyAsync(request);
        // Only the Dropbox-API-Arg header is read here, whereas Dropbox also accepts the argument
        // as an arg query parameter.
        var arg = request.Headers["Dropbox-API-Arg"] is { } header ? JsonNode.Parse(header)! : null;
        switch (route)
        {
            case "2/files/get_metadata":
            {
                var path = (string)JsonNode.Parse(body)!["path"]!;
                var local = Resolve(path);
                if (local is null) await NotFoundAsync(response, "path");
                else await WriteJsonAsync(response, 200, Metadata(local, true));
                break;
            }
            case "2/files/create_folder_v2":
            {
                var path = (string)JsonNode.Parse(body)!["path"]!;
                // The autorename flag of create_folder_v2 is ignored, so an existing entry always
                // gives a conflict, while Dropbox would pick a new name when that flag is true.
                if (Resolve(path) is { } existing)
                {
                    var kind = Directory.Exists(existing) ? "folder" : "file";
                    await ConflictAsync(response, "path/conflict/" + kind + "/", "path", kind);
                    break;
                }
                var created = Create(path);
                Directory.CreateDirectory(created);
                await WriteJsonAsync(response, 200, new Dictionary<string, object> { ["metadata"] = Metadata(created, false) });
                break;
            }
            case "2/files/upload_session/start":
            {
                var id = "session-" + Guid.NewGuid().ToString("N");
                await File.WriteAllBytesAsync(Path.Combine(_sessions, id), body);
                await WriteJsonAsync(response, 200, new Dictionary<string, string> { ["session_id"] = id });
                break;
            }
            // The close field of the argument is ignored and sessions never expire, so appends to
            // a closed session still succeed here, where Dropbox rejects them.
            case "2/files/upload_session/append_v2":
            {
                if (await AppendAsync(response, arg!["cursor"]!, body) is null) break;
                await WriteTextAsync(response, 200, "application/json", "null");
                break;
            }
            case "2/files/upload_session/finish":
            {
                if (await AppendAsync(response, arg!["cursor"]!, body) is not { } session) break;
                var bytes = await File.ReadAllBytesAsync(session);
                File.Delete(session);
                await CommitAsync(response, arg["commit"]!, bytes, false);
                break;
            }
            // There is no size check: Dropbox refuses single-call uploads over 150 MB, and this
            // stub takes a body of any length.
            case "2/files/upload":
                await CommitAsync(response, arg!, body, false);
                break;
            case "2/files/copy_v2":
            {
                var json = JsonNode.Parse(body)!;
                var from = Resolve((string)json["from_path"]!);
                // Only files can be copied: a folder as from_path gets from_lookup/not_found,
                // whereas Dropbox copies a folder with its contents.
                if (from is null || !File.Exists(from))
                {
                    await ConflictAsync(response, "from_lookup/not_found/", "from_lookup", "not_found");
                    break;
                }
                var to = (string)json["to_path"]!;
                if (Resolve(to) is { } existing)
                {
                    if (json["autorename"]?.GetValue<bool>() != true)
                    {
                        await ConflictAsync(response, "to/conflict/file/", "to", "conflict");
                        break;
                    }
                    to = Rename(to);
                }
                var target = Create(to);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(from, target);
                await WriteJsonAsync(response, 200, new Dictionary<string, object> { ["metadata"] = Metadata(target, true) });
                break;
            }
            default:
                await WriteJsonAsync(response, 400, new Dictionary<string, string> { ["error_summary"] = "unknown endpoint " + route });
                break;
        }
    }

    private async Task TokenAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        var form = Encoding.UTF8.GetString(await ReadBodyAsync(request)).Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2)).ToDictionary(pair => WebUtility.UrlDecode(pair[0]), pair => WebUtility.UrlDecode(pair.ElementAtOrDefault(1) ?? ""));
        var grant = form.GetValueOrDefault("grant_type");
        string? refresh = null;
        lock (_codes)
        {
            // Client id, client secret, redirect URI and PKCE code_verifier are never checked
            // here, while Dropbox checks them on token requests; any code from
            // IssueAuthorizationCode is accepted once.
            if (grant == "authorization_code" && _codes.Remove(form.GetValueOrDefault("code") ?? "")) refresh = "refresh-" + Guid.NewGuid().ToString("N");
            else if (grant == "refresh_token" && _refreshTokens.ContainsKey(form.GetValueOrDefault("refresh_token") ?? "")) refresh = form["refresh_token"];
        }
        if (refresh is null)
        {
            await WriteJsonAsync(response, 400, new Dictionary<string, string> { ["error"] = "invalid_grant", ["error_description"] = "code or refresh token is not valid" });
            return;
        }
        var access = "access-" + Guid.NewGuid().ToString("N");
        lock (_accessTokens) _accessTokens.Add(access);
        lock (_codes) _refreshTokens[refresh] = access;
        // The expires_in value is only reported: access tokens stay valid until the process ends,
        // unlike Dropbox's short-lived tokens, which stop working after that time.
        var answer = new Dictionary<string, object> { ["access_token"] = access, ["token_type"] = "bearer", ["expires_in"] = 14400, ["uid"] = "1", ["account_id"] = "dbid:standin" };
        if (grant == "authorization_code") answer["refresh_token"] = refresh;
        await WriteJsonAsync(response, 200, answer);
    }

    private async Task<string?> AppendAsync(HttpListenerResponse response, JsonNode cursor, byte[] body)
    {
        var session = Path.Combine(_sessions, Path.GetFileName((string)cursor["session_id"]!));
        if (!File.Exists(session))
        {
            await ConflictAsync(response, "lookup_failed/not_found/", "lookup_failed", "not_found");
            return null;
        }
        if (new FileInfo(session).Length != cursor["offset"]!.GetValue<long>())
        {
            await ConflictAsync(response, "lookup_failed/incorrect_offset/", "lookup_failed", "incorrect_offset");
            return null;
        }
        await using (var stream = new FileStream(session, FileMode.Append)) await stream.WriteAsync(body);
        return session;
    }

    private async Task CommitAsync(HttpListenerResponse response, JsonNode commit, byte[] bytes, bool tagged)
    {
        var path = (string)commit["path"]!;
        if (commit["content_hash"] is { } expected && (string)expected! != ContentHash(bytes))
        {
            await WriteJsonAsync(response, 400, new Dictionary<string, string> { ["error_summary"] = "content_hash_mismatch/" });
            return;
        }
        var mode = commit["mode"];
        var tag = mode is JsonValue ? (string)mode! : (string?)mode?["tag"] ?? (string?)mode?[".tag"] ?? "add";
        if (Resolve(path) is { } existing)
        {
            var same = File.Exists(existing) && ContentHash(await File.ReadAllBytesAsync(existing)) == ContentHash(bytes);
            var allowed = tag == "overwrite" || tag == "update" && File.Exists(existing) && Rev(existing) == (string?)mode!["update"];
            if (!same && !allowed)
            {
                if (commit["autorename"]?.GetValue<bool>() == true && tag == "add") path = Rename(path);
                else
                {
                    await ConflictAsync(response, "path/conflict/file/", "path", "conflict");
                    return;
                }
            }
            else if (same)
            {
                await WriteJsonAsync(response, 200, Metadata(existing, tagged));
                return;
            }
        }
        var target = Resolve(path) ?? Create(path);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        await File.WriteAllBytesAsync(target, bytes);
        await WriteJsonAsync(response, 200, Metadata(target, tagged));
    }

    private static Task NotFoundAsync(HttpListenerResponse response, string tag) =>
        ConflictAsync(response, tag + "/not_found/", tag, "not_found");

    private static Task ConflictAsync(HttpListenerResponse response, string summary, string tag, string reason) =>
        WriteJsonAsync(response, 409, new Dictionary<string, object>
        {
            ["error_summary"] = summary,
            ["error"] = new Dictionary<string, object> { [".tag"] = tag, [tag] = new Dictionary<string, string> { [".tag"] = reason } }
        });

    private Dictionary<string, object> Metadata(string local, bool tagged)
    {
        var display = "/" + Path.GetRelativePath(Folder, local).Replace('\\', '/');
        // The id comes from a hash of the lower-case path, so it changes when an entry is renamed
        // or moved, unlike Dropbox ids, which stay with the entry; client_modified, which Dropbox
        // reports for files, is also left out.
        var result = new Dictionary<string, object>
        {
            ["name"] = Path.GetFileName(local),
            ["path_lower"] = display.ToLowerInvariant(),
            ["path_display"] = display,
            ["id"] = "id:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(display.ToLowerInvariant())))[..22]
        };
        if (File.Exists(local))
        {
            var bytes = File.ReadAllBytes(local);
            result["rev"] = Rev(local);
            result["size"] = bytes.LongLength;
            result["content_hash"] = ContentHash(bytes);
            result["server_modified"] = File.GetLastWriteTimeUtc(local).ToString("yyyy-MM-ddTHH:mm:ssZ");
        }
        if (tagged) result[".tag"] = File.Exists(local) ? "file" : "folder";
        return result;
    }

    private static string Rev(string local) =>
        "0" + ContentHash(File.ReadAllBytes(local))[..12] + File.GetLastWriteTimeUtc(local).Ticks.ToString("x");

    /// <summary>Dropbox content_hash: SHA-256 over the SHA-256 of each 4 MiB block, lowercase hex.</summary>
    public static string ContentHash(byte[] bytes)
    {
        using var combined = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        for (var offset = 0; offset < bytes.Length; offset += 4 * 1024 * 1024)
            combined.AppendData(SHA256.HashData(bytes.AsSpan(offset, Math.Min(4 * 1024 * 1024, bytes.Length - offset))));
        return Convert.ToHexString(combined.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>Finds an existing entry, matching each segment without case as Dropbox does.</summary>
    private string? Resolve(string dropboxPath)
    {
        var current = Folder;
        foreach (var part in dropboxPath.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!Directory.Exists(current)) return null;
            current = Directory.EnumerateFileSystemEntries(current)
                .FirstOrDefault(entry => string.Equals(Path.GetFileName(entry), part, StringComparison.OrdinalIgnoreCase));
            if (current is null) return null;
        }
        return current == Folder ? null : current;
    }

    /// <summary>The disk path for a new entry: existing parents keep their case, new segments take the given one.</summary>
    private string Create(string dropboxPath)
    {
        var current = Folder;
        foreach (var part in dropboxPath.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var existing = Directory.Exists(current) ? Directory.EnumerateFileSystemEntries(current)
                .FirstOrDefault(entry => string.Equals(Path.GetFileName(entry), part, StringComparison.OrdinalIgnoreCase)) : null;
            current = existing ?? Path.Combine(current, part);
        }
        return current;
    }

    private string Rename(string dropboxPath)
    {
        var folder = dropboxPath[..dropboxPath.LastIndexOf('/')];
        var name = Path.GetFileNameWithoutExtension(dropboxPath);
        var extension = Path.GetExtension(dropboxPath);
        for (var number = 1; ; number++)
        {
            var candidate = $"{folder}/{name} ({number}){extension}";
            if (Resolve(candidate) is null) return candidate;
        }
    }
}
