// Stands in for Dropbox, Google Drive and the update server outside the tests: starts the three
// stand-ins on 127.0.0.1 with their folders under --folder, prints their base URLs and the tokens
// they accept, and, as Dropbox's authorize page does, hands out an authorization code for each Enter.
// Usage: CloudStandIns [--folder DIR]; runs until "quit" or Ctrl+C.
using LANBEVIA.CloudStandIns;

var index = Array.IndexOf(args, "--folder");
var root = Path.GetFullPath(index >= 0 && index + 1 < args.Length ? args[index + 1] : "cloud-stand-ins");
const string DropboxToken = "dropbox-stand-in-token", DriveToken = "drive-stand-in-token";
using var dropbox = new DropboxStandIn(Path.Combine(root, "dropbox"), DropboxToken);
using var drive = new GoogleDriveStandIn(Path.Combine(root, "drive"), DriveToken);
using var updates = new UpdateServerStandIn(Path.Combine(root, "updates"));
Console.WriteLine($"Dropbox       {dropbox.BaseUrl}  folder {dropbox.Folder}  access token {DropboxToken}");
Console.WriteLine($"Google Drive  {drive.BaseUrl}  folder {drive.Folder}  access token {DriveToken}");
Console.WriteLine($"Update server {updates.BaseUrl}  folder {updates.Folder}  manifest {updates.BaseUrl}manifest.json");
Console.WriteLine("Enter: a Dropbox authorization code. quit: stop.");
string? line;
while ((line = Console.ReadLine()?.Trim()) != "quit")
{
    if (line is null) await Task.Delay(Timeout.Infinite);
    else Console.WriteLine("Dropbox authorization code: " + dropbox.IssueAuthorizationCode());
}
