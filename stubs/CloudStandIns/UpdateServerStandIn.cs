// Stands in for the update server: GET of any path serves the file of that name from Folder
// (the manifest JSON the Local channel's garrilin.update.endpoint names, and the packages it lists).
using System.Net;

namespace LANBEVIA.CloudStandIns;

public sealed class UpdateServerStandIn(string folder) : StandInServer(folder)
{
    protected override async Task HandleAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        var relative = Uri.UnescapeDataString(request.Url!.AbsolutePath).TrimStart('/');
        var path = Path.GetFullPath(Path.Combine(Folder, relative));
        if (request.HttpMethod != "GET" || !path.StartsWith(Folder, StringComparison.Ordinal) || !File.Exists(path))
        {
            await WriteTextAsync(response, 404, "text/plain", "Not found");
            return;
        }
        var type = Path.GetExtension(path) == ".json" ? "application/json" : "application/octet-stream";
        await WriteBytesAsync(response, type, await File.ReadAllBytesAsync(path));
    }
}
