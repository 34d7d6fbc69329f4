// Stands in for Google Drive v3 (www.googleapis.com): only the calls the app's Drive code makes —
// GET drive/v3/files/{id} (metadata, or alt=media for the bytes with an ETag), GET drive/v3/files?q=
// ('<parent>' in parents and name = '<name>' with the folder mimeType test), POST drive/v3/files
// (create a folder) and the multipart upload POST/PATCH upload/drive/v3/files. Items are real
// files and folders under Folder; the id of an item is its relative path in base64url, "root" the
// Drive root.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LANBEVIA.CloudStandIns;

public sealed partial class GoogleDriveStandIn : StandInServer
{
    private const string FolderType = "application/vnd.google-apps.folder";
    private readonly HashSet<string> _accessTokens = [];

    public GoogleDriveStandIn(string folder, string accessToken) : base(folder) => _accessTokens.Add(accessToken);

    /// <summary>The file on disk for a Drive path below the root ("GarriLin/Dept 1/…"), or null.</summary>
    public string? LocalPath(string drivePath)
    {
        var path = Path.Combine(Folder, drivePath.Replace('\\', '/').TrimStart('/'));
        return File.Exists(path) || Directory.Exists(path) ? path : null;
    }

    protected override async Task HandleAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        var bearer = request.Headers["Authorization"] ?? "";
        if (!bearer.StartsWith("Bearer ", StringComparison.Ordinal) || !_accessTokens.Contains(bearer[7..].Trim()))
        {
            await WriteJsonAsync(response, 401, Error(401, "Invalid Credentials"));
            return;
        }
        var route = request.Url!.AbsolutePath.TrimStart('/');
        var query = request.QueryString;
        if (request.HttpMethod == "GET" && route.StartsWith("drive/v3/files/", StringComparison.Ordinal))
        {
            var local = FromId(Uri.UnescapeDataString(route["drive/v3/files/".Length..]));
            if (local is null) await WriteJsonAsync(response, 404, Error(404, "File not found"));
            else if (query["alt"] == "media")
            {
                var bytes = await File.ReadAllBytesAsync(local);
                response.Headers["ETag"] = "\"" + Convert.ToHexString(SHA256.HashData(bytes))[..16].ToLowerInvariant() + "\"";
                await WriteBytesAsync(response, "application/octet-stream", bytes);
            }
            else await WriteJsonAsync(response, 200, Metadata(local));
        }
        else if (request.HttpMethod == "GET" && route == "drive/v3/files")
        {
            var q = query["q"] ?? "";
            var parent = FromId(Unquote(ParentClause().Match(q).Groups[1].Value));
            var name = NameClause().Match(q) is { Success: true } match ? Unquote(match.Groups[1].Value) : null;
            var folderTest = MimeClause().Match(q);
            // Only the parent, name and folder mimeType clauses are read; any other term in q,
            // such as trashed = false, and any and/or structure are ignored. No nextPageToken is
            // returned, so entries past pageSize are dropped rather than paged as Drive does.
            var files = parent is null || !Directory.Exists(parent) ? [] : Directory.EnumerateFileSystemEntries(parent)
                .Where(entry => name is null || Path.GetFileName(entry) == name)
                .Where(entry => !folderTest.Success || Directory.Exists(entry) == (folderTest.Groups[1].Value == "="))
                .Take(int.TryParse(query["pageSize"], out var size) ? size : 100)
                .Select(entry => (JsonNode)Metadata(entry)).ToArray();
            await WriteJsonAsync(response, 200, new JsonObject { ["files"] = new JsonArray(files) });
        }
        else if (request.HttpMethod == "POST" && route == "drive/v3/files")
        {
            var body = JsonNode.Parse(await ReadBodyAsync(request))!;
            var parent = FromId((string?)body["parents"]?[0] ?? "root");
            if (parent is null || !Directory.Exists(parent))
            {
                await WriteJsonAsync(response, 404, Error(404, "Parent not found"));
                return;
            }
            var created = Path.Combine(parent, Safe((string)body["name"]!));
            // An existing folder of that name is reused and an existing file of that name is
            // emptied, whereas Drive creates a second item beside the first.
            if ((string?)body["mimeType"] == FolderType) Directory.CreateDirectory(created);
            else await File.WriteAllBytesAsync(created, []);
            await WriteJsonAsync(response, 200, Metadata(created));
        }
        else if (request.HttpMethod is "POST" or "PATCH" && route.StartsWith("upload/drive/v3/files", StringComparison.Ordinal) && query["uploadType"] == "multipart")
        {
            var (metadata, bytes) = ReadMultipart(request.ContentType ?? "", await ReadBodyAsync(request));
            string? target;
            // PATCH writes the new bytes only; a name or parents in the metadata part are not
            // applied, unlike Drive, which updates them.
            if (request.HttpMethod == "PATCH")
                target = FromId(Uri.UnescapeDataString(route["upload/drive/v3/files/".Length..]));
            else
            {
                var parent = FromId((string?)metadata["parents"]?[0] ?? "root");
                target = parent is null || !Directory.Exists(parent) ? null : Path.Combine(parent, Safe((string)metadata["name"]!));
                // Drive keeps two files of one name side by side; on disk the second one gets a suffix.
                for (var number = 1; target is not null && File.Exists(target); number++)
                    target = Path.Combine(parent!, $"{Path.GetFileNameWithoutExtension((string)metadata["name"]!)} ({number}){Path.GetExtension((string)metadata["name"]!)}");
            }
            if (target is null)
            {
                await WriteJsonAsync(response, 404, Error(404, "File not found"));
                return;
            }
            await File.WriteAllBytesAsync(target, bytes);
            await WriteJsonAsync(response, 200, Metadata(target));
        }
        else await WriteJsonAsync(response, 400, Error(400, "Not served by the stand-in: " + request.HttpMethod + " " + route));
    }

    private static (JsonNode Metadata, byte[] Media) ReadMultipart(string contentType, byte[] body)
    {
        var boundary = "--" + contentType.Split(';').Select(part => part.Trim())
            .First(part => part.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase))["boundary=".Length..].Trim('"');
        var marker = Encoding.ASCII.GetBytes(boundary);
        var parts = new List<byte[]>();
        var start = IndexOf(body, marker, 0);
        while (start >= 0)
        {
            var headerEnd = IndexOf(body, "\r\n\r\n"u8.ToArray(), start) + 4;
            var next = IndexOf(body, marker, headerEnd);
            if (headerEnd < 4 || next < 0) break;
            parts.Add(body[headerEnd..(next - 2)]);
            start = next;
        }
        return (JsonNode.Parse(parts[0])!, parts[1]);
    }

    private static int IndexOf(byte[] data, byte[] pattern, int from) =>
        data.AsSpan(from).IndexOf(pattern) is var index and >= 0 ? index + from : -1;

    private JsonObject Metadata(string local)
    {
        var parent = Path.GetDirectoryName(local)!;
        // Every file is reported as application/pdf, whatever its content or the mimeType it was
        // uploaded with, and trashed is always false, since nothing here has a trash.
        var result = new JsonObject
        {
            ["id"] = ToId(local),
            ["name"] = local == Folder ? "My Drive" : Path.GetFileName(local),
            ["mimeType"] = Directory.Exists(local) ? FolderType : "application/pdf",
            ["trashed"] = false
        };
        if (local != Folder) result["parents"] = new JsonArray(ToId(parent));
        if (File.Exists(local)) result["size"] = new FileInfo(local).Length.ToString();
        return result;
    }

    private string ToId(string local) => local == Folder ? "root"
        : Convert.ToBase64String(Encoding.UTF8.GetBytes(Path.GetRelativePath(Folder, local).Replace('\\', '/'))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private string? FromId(string id)
    {
        if (id == "root") return Folder;
        try
        {
            var text = id.Replace('-', '+').Replace('_', '/');
            var relative = Encoding.UTF8.GetString(Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=')));
            var local = Path.GetFullPath(Path.Combine(Folder, relative));
            return local.StartsWith(Folder, StringComparison.Ordinal) && (File.Exists(local) || Directory.Exists(local)) ? local : null;
        }
        catch (FormatException) { return null; }
    }

    private static string Safe(string name) => name.Replace('/', '_').Replace('\\', '_');
    private static string Unquote(string value) => value.Replace("\\'", "'").Replace("\\\\", "\\");
    private static JsonObject Error(int code, string message) => new() { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

    [GeneratedRegex(@"'((?:[^'\\]|\\.)*)' in parents")] private static partial Regex ParentClause();
    [GeneratedRegex(@"name = '((?:[^'\\]|\\.)*)'")] private static partial Regex NameClause();
    [GeneratedRegex(@"mimeType (=|!=) 'application/vnd\.google-apps\.folder'")] private static partial Regex MimeClause();
}
